using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Application.Capture;

/// <summary>
/// Hashes the semantic substance of a captured session: monitor topology plus each window's logical key,
/// process, input target, world placement, z-order, content and visibility state — deliberately excluding
/// bookkeeping (GUIDs, timestamps, capture timing, notes). Two captures of the same desktop produce the
/// same hash even though their snapshot ids differ; any real move, focus change, open, close or
/// topology shift produces a different one. The pair <see cref="SessionSnapshot.MonitorTopologyHash"/> +
/// per-window descriptors is confirmed intentional for hash compatibility with existing rows.
/// </summary>
public static class SessionStateHasher
{
    public static string Compute(SessionSnapshot snapshot)
    {
        // Windows are sorted by logical key, then adapter id, case-insensitively, so enumeration
        // order never changes the hash; a null key sorts first.
        ArgumentNullException.ThrowIfNull(snapshot);

        var builder = new StringBuilder(256);
        // A null topology hash becomes "-", so it hashes differently from an empty string.
        builder.Append(snapshot.MonitorTopologyHash ?? "-").Append('|');
        foreach (var window in snapshot.WindowSnapshots
                     .OrderBy(x => x.LogicalWindowKey, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.AdapterId, StringComparer.OrdinalIgnoreCase))
        {
            // Field order and separators are part of the stored hash format; changing either
            // alters every hash and breaks comparison with existing rows.
            builder
                .Append(window.LogicalWindowKey).Append(';')
                .Append(window.AdapterId).Append(';')
                .Append(window.ProjectSpaceId).Append(';')
                .Append(window.WindowsDesktopGuid).Append(';')
                .Append(window.MonitorKey).Append(';')
                .Append(Format(window.LeftPosition)).Append(',')
                .Append(Format(window.TopPosition)).Append(',')
                .Append(Format(window.Width)).Append(',')
                .Append(Format(window.Height)).Append(';')
                .Append(Format(window.RelativeLeft)).Append(',')
                .Append(Format(window.RelativeTop)).Append(',')
                .Append(Format(window.RelativeWidth)).Append(',')
                .Append(Format(window.RelativeHeight)).Append(';')
                .Append(window.IsGlobal ? 'G' : 'L').Append(';')
                .Append(window.ZOrderIndex).Append(';')
                .Append(window.ContentType).Append(';')
                .Append(PayloadHash(window.ContentPayloadJson)).Append(';')
                .Append(window.IsMaximized ? 'M' : window.IsMinimized ? 'N' : 'R')
                .Append('|');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// A null coordinate is formatted as 0, so null and 0 hash the same. The round-trip "R" format
    /// with invariant culture keeps the text identical across locales.
    /// </summary>
    private static string Format(double? value) =>
        value.GetValueOrDefault().ToString("R", CultureInfo.InvariantCulture);

    // Hash the payload so large terminal buffers never enter the digest verbatim, while two
    // captures with identical payloads still hash identically.
    private static string PayloadHash(string? payload) =>
        string.IsNullOrEmpty(payload)
            ? "-"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
}
