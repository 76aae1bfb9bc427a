/*
 * Pins the domain matching rules: how LogicalWindowKey normalises the key for each kind of app,
 * how MatchScore bands a score and decides whether a match may be moved automatically, how
 * WindowTitleText scores two titles, and when ApplicationIdentity treats two windows as the same
 * application.
 */
using ProjectDesk.Domain.Matching;

namespace ProjectDesk.Tests.Domain;

public class MatchingTests
{
    [Fact]
    public void Logical_keys_ignore_case_and_trailing_slashes_of_paths()
    {
        // Cursor paths are trimmed and lowercased, and a trailing slash is dropped.
        Assert.Equal("cursor|/home/ana/repo", LogicalWindowKey.ForCursor(" /Home/Ana/Repo/ "));
        Assert.Equal("word|/docs/a.docx|1", LogicalWindowKey.ForWord("/Docs/A.docx", 1));
        // Runs of trailing slashes are dropped too.
        Assert.Equal("explorer|/data|0", LogicalWindowKey.ForExplorer("/DATA//", 0));
        // The browser name is trimmed and lowercased, while the profile and window id keep their
        // case and spaces.
        Assert.Equal("chrome|Profile 1|W7", LogicalWindowKey.ForChromium(" Chrome ", "Profile 1", "W7"));
        // The path is lowercased; the class is only trimmed and keeps its case; the title is
        // trimmed, its inner spaces are collapsed to one and it is lowercased.
        Assert.Equal("generic|/bin/app|Cls|my doc|2", LogicalWindowKey.ForGeneric("/bin/App", " Cls ", "  My   Doc ", 2));
    }

    [Fact]
    public void Logical_keys_reject_blank_paths_and_negative_indexes()
    {
        Assert.ThrowsAny<ArgumentException>(() => LogicalWindowKey.ForCursor(" "));
        // A negative index throws ArgumentOutOfRangeException; for a blank path, ThrowsAny also
        // accepts any subclass of ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => LogicalWindowKey.ForWord("/a.docx", -1));
    }

    /// <summary>
    /// The bands start at 0.9, 0.75 and 0.5, each bound inclusive, and 0.49 falls to None.
    /// </summary>
    [Theory]
    [InlineData(0.9, MatchClassification.Secure)]
    [InlineData(0.75, MatchClassification.Probable)]
    [InlineData(0.5, MatchClassification.Ambiguous)]
    [InlineData(0.49, MatchClassification.None)]
    public void Scores_are_classified_by_inclusive_lower_bounds(double score, MatchClassification expected)
    {
        Assert.Equal(expected, MatchScore.Classify(score));
    }

    [Fact]
    public void Auto_move_needs_a_match_clearly_ahead_of_the_runner_up()
    {
        Assert.False(MatchScore.IsAmbiguous(0.8));
        // 0.95 against 0.8 counts as unique, 0.9 against 0.85 does not, and a lone 0.4 does not
        // either; even a 0.95 match is not moved automatically unless it is unique.
        Assert.True(MatchScore.IsUniquelyIdentified(0.95, 0.8));
        Assert.False(MatchScore.IsUniquelyIdentified(0.9, 0.85));
        Assert.False(MatchScore.IsUniquelyIdentified(0.4, null));
        Assert.False(MatchScore.CanAutoMove(0.95, uniquelyIdentified: false));
    }

    /// <summary>
    /// An unread counter such as "(2)" and a "●" marker are stripped before the full comparison;
    /// the same part before " - " gives the subject score; containment comes last; two empty titles
    /// score 0.
    /// </summary>
    [Theory]
    [InlineData("(2) Inbox", "Inbox", WindowTitleText.FullMatchScore)]
    [InlineData("● Report.docx - Word", "Report.docx - Word", WindowTitleText.FullMatchScore)]
    [InlineData("Relatório anual - Word", "Relatório anual - Editado", WindowTitleText.SubjectMatchScore)]
    [InlineData("Mail - Contoso", "Mail - Fabrikam", 0)]
    [InlineData("Quarterly plan", "Quarterly plan (read only) notes", WindowTitleText.ContainmentScore)]
    [InlineData("", "", 0)]
    public void Title_scores_fall_back_from_full_to_subject_to_containment(string expected, string actual, double score)
    {
        Assert.Equal(score, WindowTitleText.Score(expected, actual));
    }

    /// <summary>
    /// Rows: paths equal apart from case and a trailing backslash match despite different
    /// processes; with no paths, process names differing only in case match; both differing fails;
    /// a side with neither value matches anything.
    /// </summary>
    [Theory]
    [InlineData("code", @"C:\Apps\Code.exe", "other", @"c:\apps\code.exe\", true)]
    [InlineData("code", null, "CODE", null, true)]
    [InlineData("code", @"C:\a.exe", "word", @"C:\b.exe", false)]
    [InlineData(null, null, "word", @"C:\b.exe", true)]
    public void Application_identity_matches_by_path_or_process_and_never_rules_out_missing_data(
        string? process, string? path, string? otherProcess, string? otherPath, bool same)
    {
        Assert.Equal(same, ApplicationIdentity.Same(process, path, otherProcess, otherPath));
    }
}
