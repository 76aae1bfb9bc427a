/*
 * Turns pending layout rows into a grouped, sorted view model for display. Rows are bucketed first
 * by a derived app name, then by space, and each space's windows are sorted by a derived label.
 * App names and labels come from the adapter id, window title and logical window key, tried in a
 * fixed priority order that falls back to the raw key or adapter id. Long strings are shortened by
 * Truncate, and arming times are shown as a relative age when recent. Monitor device names have a
 * separate formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectDesk.Application.Restore;
using Window = System.Windows.Window;

namespace ProjectDesk.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Grouping is case-insensitive on the derived app name, so rows from "chrome" and "edge"
    /// adapters share one "Chrome" group. A group's sort order comes from its first row's adapter
    /// id only, and ties are broken alphabetically by app name.
    /// </summary>
    private static IReadOnlyList<PendingAppGroup> BuildPendingGroups(
        IReadOnlyList<LayoutPendingRow> rows,
        IReadOnlyDictionary<string, int> spaceSortByName) =>
        rows
            .GroupBy(FormatPendingAppName, StringComparer.OrdinalIgnoreCase)
            .Select(appGroup =>
            {
                var spaces = appGroup
                    .GroupBy(r => r.SpaceName, StringComparer.OrdinalIgnoreCase)
                    .Select(spaceGroup =>
                    {
                        var spaceName = spaceGroup.Key;
                        // Spaces missing from spaceSortByName get int.MaxValue, so they sort after
                        // every known space and then alphabetically among themselves.
                        var sortOrder = spaceSortByName.TryGetValue(spaceName, out var so) ? so : int.MaxValue;
                        var windows = spaceGroup
                            .OrderBy(FormatPendingLabel, StringComparer.OrdinalIgnoreCase)
                            .Select(r => new PendingWindowLine(
                                r.EntryId,
                                FormatPendingLabel(r),
                                FormatArmedLabel(r.ArmedAt)))
                            .ToList();
                        return new PendingSpaceGroup(spaceName, sortOrder, windows);
                    })
                    .OrderBy(s => s.SortOrder)
                    .ThenBy(s => s.SpaceName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // GroupBy never yields an empty group, so First() always finds a row here.
                var adapterId = appGroup.First().AdapterId;
                return new PendingAppGroup(
                    appGroup.Key,
                    AdapterOrder(adapterId),
                    spaces);
            })
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.AppName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The id is lower-cased before matching, so "Chrome" and "chrome" both rank 2. Any unlisted
    /// adapter ranks 9, after all listed ones.
    /// </summary>
    private static int AdapterOrder(string adapterId) =>
        adapterId.ToLowerInvariant() switch
        {
            "cursor" => 0,
            "generic" => 1,
            "chrome" or "chromium" or "edge" => 2,
            "explorer" or "fileexplorer" => 3,
            "word" => 4,
            _ => 9
        };

    /// <summary>
    /// Checks run in priority order and the first match wins. The adapter id comparisons here are
    /// case-sensitive, unlike AdapterOrder.
    /// </summary>
    private static string FormatPendingAppName(LayoutPendingRow row)
    {
        if (row.AdapterId == "cursor")
        {
            return "Cursor";
        }

        if (row.AdapterId is "chromium" or "chrome" or "edge")
        {
            return "Chrome";
        }

        if (row.AdapterId is "explorer" or "fileexplorer")
        {
            return "Explorer";
        }

        if (row.AdapterId == "word")
        {
            return "Word";
        }

        // A null title counts as no match through the ?? false. The key is dereferenced directly.
        if ((row.WindowTitle?.Contains("Bloco de notas", StringComparison.OrdinalIgnoreCase) ?? false) ||
            row.LogicalWindowKey.Contains("notepad", StringComparison.OrdinalIgnoreCase))
        {
            return "Notepad";
        }

        var inferred = GuessAppNameFromKey(row.LogicalWindowKey);
        if (inferred is not null)
        {
            return inferred;
        }

        // Only titles of at most 24 characters without '|' qualify, so the Truncate below trims
        // whitespace but never shortens.
        if (!string.IsNullOrWhiteSpace(row.WindowTitle) && !row.WindowTitle.Contains('|') &&
            row.WindowTitle.Length <= 24)
        {
            return Truncate(row.WindowTitle.Trim(), 24);
        }

        // An empty or "generic" adapter id yields the catch-all group "Outros".
        return string.IsNullOrWhiteSpace(row.AdapterId) || string.Equals(row.AdapterId, "generic", StringComparison.OrdinalIgnoreCase)
            ? "Outros"
            : Truncate(row.AdapterId, 16);
    }

    /// <summary>
    /// Produces the per-window line under an app group. For example, Cursor key "cursor|C:\src\app"
    /// becomes "C:\src\app". An Explorer key yields its second pipe segment. Otherwise the trimmed
    /// title is used unless it is "PopupHost", then a friendly generic name, then the raw key.
    /// </summary>
    private static string FormatPendingLabel(LayoutPendingRow row)
    {
        if (row.AdapterId == "cursor")
        {
            var projectKey = row.LogicalWindowKey;
            if (projectKey.StartsWith("cursor|", StringComparison.OrdinalIgnoreCase))
            {
                projectKey = projectKey["cursor|".Length..];
            }

            return Truncate(projectKey, 72);
        }

        // Explorer keys without the "explorer|" prefix fall through to the title logic below.
        if (row.AdapterId is "explorer" or "fileexplorer")
        {
            var key = row.LogicalWindowKey;
            if (key.StartsWith("explorer|", StringComparison.OrdinalIgnoreCase))
            {
                var parts = key.Split('|');
                if (parts.Length >= 2)
                {
                    return Truncate(parts[1], 72);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(row.WindowTitle) &&
            !row.WindowTitle.Equals("PopupHost", StringComparison.OrdinalIgnoreCase))
        {
            return Truncate(row.WindowTitle.Trim(), 72);
        }

        var friendly = FriendlyGenericKey(row.LogicalWindowKey);
        if (friendly is not null)
        {
            return friendly;
        }

        return Truncate(row.LogicalWindowKey, 72);
    }

    /// <summary>
    /// Substring matches on the lower-cased key, first match wins. A key holding both "popuphost"
    /// and "chrome.exe" gives "PopupHost (sistema)". Null lets the caller try its next fallback.
    /// </summary>
    private static string? GuessAppNameFromKey(string key)
    {
        var lower = key.ToLowerInvariant();
        if (lower.Contains("amazonalexa") || lower.Contains("amazon alexa"))
        {
            return "Alexa";
        }

        if (lower.Contains("\\immersed\\"))
        {
            return "Immersed";
        }

        if (lower.Contains("popuphost"))
        {
            return "PopupHost (sistema)";
        }

        if (lower.Contains("chrome.exe") || lower.Contains("\\google\\chrome\\"))
        {
            return "Chrome";
        }

        if (lower.Contains("msedge.exe"))
        {
            return "Edge";
        }

        return null;
    }

    /// <summary>
    /// For "generic|C:\Tools\foo.exe|x", the second segment is the exe path and the result is
    /// "foo". Returns null when the prefix is absent or no file name can be taken from the path.
    /// </summary>
    private static string? FriendlyGenericKey(string key)
    {
        if (!key.StartsWith("generic|", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = key.Split('|');
        if (parts.Length < 2)
        {
            return null;
        }

        var exePath = parts[1];
        var baseName = System.IO.Path.GetFileNameWithoutExtension(exePath);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return null;
        }

        if (exePath.Contains("amazonalexa", StringComparison.OrdinalIgnoreCase))
        {
            return "Amazon Alexa";
        }

        if (baseName.Equals("PopupHost", StringComparison.OrdinalIgnoreCase))
        {
            return "Popup do Windows (sistema)";
        }

        return Truncate(baseName, 48);
    }

    /// <summary>
    /// Under an hour, whole minutes are shown with a minimum of 1, so 30 seconds gives "há 1 min".
    /// Under a day, hours are floored, so 90 minutes gives "há 1 h". Older times use the local
    /// short general date/time format. A future armedAt has a negative age and also shows "há 1
    /// min".
    /// </summary>
    private static string FormatArmedLabel(DateTimeOffset armedAt)
    {
        var local = armedAt.ToLocalTime();
        var age = DateTimeOffset.Now - armedAt;
        if (age < TimeSpan.FromHours(1))
        {
            return $"há {(int)Math.Max(1, age.TotalMinutes)} min";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"há {(int)age.TotalHours} h";
        }

        return local.ToString("g");
    }

    /// <summary>
    /// The result is at most max characters: max-1 kept plus a "?" marker, e.g. Truncate("abcdef",
    /// 4) gives "abc?".
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..(max - 1)] + "?";

    /// <summary>
    /// "\\.\DISPLAY2" and "DISPLAY2" both become "Display 2". A blank name gives "?", and any other
    /// name is truncated to 16 characters.
    /// </summary>
    private static string FormatMonitorLabel(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return "?";
        }

        var normalized = deviceName.Trim();

        if (normalized.StartsWith("\\\\.\\DISPLAY", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(normalized["\\\\.\\DISPLAY".Length..], out var displayNumber))
        {
            return $"Display {displayNumber}";
        }

        if (normalized.StartsWith("DISPLAY", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(normalized["DISPLAY".Length..], out var win32DisplayNumber))
        {
            return $"Display {win32DisplayNumber}";
        }

        return Truncate(normalized, 16);
    }
}
