/*
 * Covers WordAdapter from capture to relaunch: claiming the WINWORD process, keying a document by
 * its title, and scoring candidates first by the documentPath in their content payload. It also
 * covers a launch plan that reopens a saved file or leaves an unsaved document to the user.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Word;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.Adapters;

public sealed class WordAdapterTests
{
    /// <summary>
    /// The saved payload shape the adapter reads back: a document name plus its full path. The
    /// score and launch rows compare against this path.
    /// </summary>
    private const string SavedPayload = """{"document":"Relatorio.docx","documentPath":"C:\\Docs\\Relatorio.docx"}""";

    private readonly WordAdapter _adapter = new();

    private static AdapterWindowInfo Window(string title, string process = "WINWORD") =>
        new(1, title, "OpusApp", 1, process, string.Empty, 0, 0, 800, 600, false, false);

    [Theory]
    [InlineData("WINWORD", true)]
    [InlineData("EXCEL", false)]
    public void CanHandle_ChecksTheWordProcess(string process, bool expected)
        => Assert.Equal(expected, _adapter.CanHandle(Window("Relatorio.docx - Word", process)));

    [Fact]
    public async Task CaptureContent_KeysAnUnresolvedDocumentByItsTitle()
    {
        var content = await _adapter.CaptureContentAsync(Window("Relatorio.docx - Word"));

        // With no path resolved, the key is built from the lower-cased document name taken from
        // the title, followed by a trailing 0.
        Assert.Equal("word|relatorio.docx|0", content.ContentKey);
        Assert.Contains("Relatorio.docx", content.PayloadJson);
    }

    /// <summary>
    /// When the candidate has content, the path decides. An equal path differing only in case
    /// scores 1.0 despite another title, and a different path scores 0 despite the same title. With
    /// no content, the title match alone gives 0.85.
    /// </summary>
    [Theory]
    [InlineData("""{"documentPath":"c:\\docs\\RELATORIO.docx"}""", "Outro.docx - Word", 1.0)]
    [InlineData("""{"documentPath":"C:\\Docs\\Outro.docx"}""", "Relatorio.docx - Word", 0)]
    [InlineData(null, "Relatorio.docx - Word", 0.85)]
    public void ScoreCandidate_PrefersTheDocumentPathOverTheTitle(string? candidatePayload, string candidateTitle, double expected)
    {
        var snapshot = new WindowSnapshot { AdapterId = "word", WindowTitle = "Relatorio.docx - Word", ContentPayloadJson = SavedPayload };
        var content = candidatePayload is null ? null : new ContentDescriptor("word-document", "k", candidatePayload);

        Assert.Equal(expected, _adapter.ScoreCandidate(snapshot, Window(candidateTitle), content));
    }

    [Theory]
    [InlineData(SavedPayload, @"C:\Office\WINWORD.EXE", "\"C:\\Docs\\Relatorio.docx\"", false)]
    [InlineData("""{"document":"Documento1","documentPath":null}""", "", "", true)]
    public async Task LaunchPlan_ReopensTheSavedDocumentOrLeavesItToTheUser(string payload, string expectedExecutable, string expectedArguments, bool requiresUser)
    {
        var snapshot = new WindowSnapshot { AdapterId = "word", ExecutablePath = @"C:\Office\WINWORD.EXE", ContentPayloadJson = payload };

        var plan = await _adapter.CreateLaunchPlanAsync(snapshot);

        Assert.Equal((expectedExecutable, expectedArguments, requiresUser), (plan.Executable, plan.Arguments, plan.RequiresUserLaunch));
    }
}
