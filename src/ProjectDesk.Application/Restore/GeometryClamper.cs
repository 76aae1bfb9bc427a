/*
 * Computes where a saved window should land on a target monitor. ComputePlacement starts from the
 * saved absolute rectangle with defaults filled in. It then either applies stored relative
 * fractions or, when the source monitor's geometry differs, rescales proportionally. Next it
 * scales the size by the DPI ratio when pixel dimensions are unchanged but DPI differs, and
 * finally passes everything through ClampToWorkArea, which fits the rectangle inside the monitor's
 * usable area.
 */
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Clamps restored window rects to the target monitor work area and adjusts for DPI.
/// Pure computation — no GDI calls.
/// </summary>
public static class GeometryClamper
{
    /// <summary>
    /// Floor enforced after every sizing step and again during clamping.
    /// </summary>
    public const int MinWidth  = 100;
    public const int MinHeight = 100;

    public static (int Left, int Top, int Width, int Height) ComputePlacement(
        WindowSnapshot saved,
        MonitorSnapshot? source,
        MonitorSnapshot target)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(target);

        // A missing position falls back to the work-area origin; a missing size falls back to 800
        // by 600.
        int left   = saved.LeftPosition ?? target.WorkLeft;
        int top    = saved.TopPosition  ?? target.WorkTop;
        int width  = Math.Max(MinWidth,  saved.Width  ?? 800);
        int height = Math.Max(MinHeight, saved.Height ?? 600);

        // Any one relative field switches to relative mode; missing fractions for position count
        // as 0. Example: target Left 1920, Width 2560, RelativeLeft 0.25 gives left = 1920 + 640 =
        // 2560.
        if (saved.RelativeLeft is not null || saved.RelativeTop is not null ||
            saved.RelativeWidth is not null || saved.RelativeHeight is not null)
        {
            left = target.LeftPosition
                 + (int)Math.Round((saved.RelativeLeft ?? 0) * Math.Max(1, target.Width));
            top = target.TopPosition
                + (int)Math.Round((saved.RelativeTop ?? 0) * Math.Max(1, target.Height));
            // Without a stored fraction, the size is derived from the absolute size over the
            // source extent (or the target's if the source is unknown): width 800 on a 1600-wide
            // source gives 0.5, then 1280 on a 2560-wide target.
            var rw = saved.RelativeWidth ?? width / (double)Math.Max(1, source?.Width ?? target.Width);
            var rh = saved.RelativeHeight ?? height / (double)Math.Max(1, source?.Height ?? target.Height);
            width = Math.Max(MinWidth, (int)Math.Round(rw * Math.Max(1, target.Width)));
            height = Math.Max(MinHeight, (int)Math.Round(rh * Math.Max(1, target.Height)));
        }
        else if (source is not null &&
                 (source.LeftPosition != target.LeftPosition ||
                  source.TopPosition  != target.TopPosition ||
                  source.Width        != target.Width ||
                  source.Height       != target.Height))
        {
            // Offsets from the source origin are scaled into the target: left 2000 on a source at
            // 1920 with width 1920, moving to a target at 0 with width 3840, gives offset 80 →
            // 160, so left 160.
            left   = target.LeftPosition + ScaleOffset(left - source.LeftPosition, source.Width, target.Width);
            top    = target.TopPosition  + ScaleOffset(top - source.TopPosition, source.Height, target.Height);
            width  = Math.Max(MinWidth,  ScaleSize(width, source.Width, target.Width));
            height = Math.Max(MinHeight, ScaleSize(height, source.Height, target.Height));
        }

        // Runs only when all four DPI values are known and positive.
        if (source?.DpiX is int srcDpiX and > 0 &&
            source.DpiY is int srcDpiY and > 0 &&
            target.DpiX is int dstDpiX and > 0 &&
            target.DpiY is int dstDpiY and > 0)
        {
            if (srcDpiX != dstDpiX || srcDpiY != dstDpiY)
            {
                // Applied only when pixel dimensions are equal, so it does not compound the extent
                // rescaling; 96 → 144 DPI turns width 800 into 1200.
                if (source?.Width == target.Width && source?.Height == target.Height)
                {
                    width  = Math.Max(MinWidth,  (int)Math.Round(width  * (dstDpiX / (double)srcDpiX)));
                    height = Math.Max(MinHeight, (int)Math.Round(height * (dstDpiY / (double)srcDpiY)));
                }
            }
        }

        return ClampToWorkArea(left, top, width, height, target);
    }

    public static (int Left, int Top, int Width, int Height) ClampToWorkArea(
        int left, int top, int width, int height,
        MonitorSnapshot target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // The full monitor bounds stand in for the work area when WorkWidth or WorkHeight is not
        // positive.
        var workLeft   = target.WorkWidth  > 0 ? target.WorkLeft  : target.LeftPosition;
        var workTop    = target.WorkHeight > 0 ? target.WorkTop   : target.TopPosition;
        var workWidth  = target.WorkWidth  > 0 ? target.WorkWidth  : Math.Max(1, target.Width);
        var workHeight = target.WorkHeight > 0 ? target.WorkHeight : Math.Max(1, target.Height);

        var maxRight  = workLeft + workWidth;
        var maxBottom = workTop  + workHeight;

        // Math.Clamp throws ArgumentException if the work extent is below 100, so callers need a
        // work area of at least MinWidth by MinHeight.
        width  = Math.Clamp(width,  MinWidth,  workWidth);
        height = Math.Clamp(height, MinHeight, workHeight);

        // A window lying entirely outside the work area snaps to its origin instead of being
        // pushed to the nearest edge.
        if (left + width  <= workLeft || left >= maxRight)  left = workLeft;
        if (top  + height <= workTop  || top  >= maxBottom) top  = workTop;

        // Then partly visible windows are shifted inside; this always fits because width and
        // height were already capped to the work area.
        if (left < workLeft) left = workLeft;
        if (top  < workTop)  top  = workTop;
        if (left + width  > maxRight)  left = maxRight  - width;
        if (top  + height > maxBottom) top  = maxBottom - height;

        // A final guard; Math.Max keeps the upper bound from dropping below the lower one.
        left = Math.Clamp(left, workLeft, Math.Max(workLeft, maxRight - width));
        top  = Math.Clamp(top,  workTop,  Math.Max(workTop,  maxBottom - height));

        return (left, top, width, height);
    }

    /// <summary>
    /// A non-positive source extent leaves the value unchanged; otherwise it scales proportionally,
    /// rounding to the nearest integer with ties to even.
    /// </summary>
    private static int ScaleOffset(int offset, int sourceExtent, int targetExtent)
    {
        if (sourceExtent <= 0) return offset;
        return (int)Math.Round(offset * (double)targetExtent / sourceExtent);
    }

    private static int ScaleSize(int size, int sourceExtent, int targetExtent)
    {
        if (sourceExtent <= 0) return size;
        return (int)Math.Round(size * (double)targetExtent / sourceExtent);
    }
}
