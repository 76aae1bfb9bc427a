using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Matching;
using ProjectDesk.Win32;

namespace ProjectDesk.Adapters.Word;

/// <summary>
/// Adapter for Microsoft Word (WINWORD) windows. The content is the document: its name from the
/// title and, when Word's automation object answers, its saved path; launch reopens that path.
/// </summary>
public sealed class WordAdapter : IApplicationAdapter
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMilliseconds(1500);

    // Created on first use, so the STA thread exists only where Word can be asked.
    private static readonly Lazy<StaComExecutor> Executor = new(() => new StaComExecutor(CallTimeout, "Word-STA"));

    public string AdapterId => "word";

    public int Priority => 30;

    public bool CanHandle(AdapterWindowInfo window)
        => string.Equals(window.ProcessName, "WINWORD", StringComparison.OrdinalIgnoreCase)
           || string.Equals(PathNormalization.FileName(window.ExecutablePath), "WINWORD.EXE", StringComparison.OrdinalIgnoreCase);

    public async Task<ContentDescriptor> CaptureContentAsync(AdapterWindowInfo window, CancellationToken cancellationToken = default)
    {
        // "Relatorio.docx - Word" names the document "Relatorio.docx".
        var document = WindowTitleText.Subject(window.Title);
        var documentPath = OperatingSystem.IsWindows()
            ? await Executor.Value.TryInvokeAsync(() => QueryDocumentPath(window.Hwnd), null, "Word.GetDocumentPath", CallTimeout).ConfigureAwait(false)
            : null;

        // The path is the stable key; an unsaved or unresolved document is keyed by its name.
        var key = documentPath ?? document;
        return string.IsNullOrWhiteSpace(key)
            ? new ContentDescriptor("word-document", null, null)
            : new ContentDescriptor("word-document", LogicalWindowKey.ForWord(key, 0), JsonSerializer.Serialize(new { document, documentPath }));
    }

    public Task<LaunchPlan> CreateLaunchPlanAsync(WindowSnapshot snapshot, WindowRule? rule = null, CancellationToken cancellationToken = default)
    {
        // Without a saved path there is no document to reopen, so nothing is launched and the user
        // has to open it.
        var documentPath = PayloadPath(snapshot.ContentPayloadJson);
        return Task.FromResult(new LaunchPlan(
            Executable: documentPath is null ? string.Empty : snapshot.ExecutablePath ?? string.Empty,
            Arguments: documentPath is null ? string.Empty : $"\"{documentPath}\"",
            WorkingDirectory: string.Empty,
            WaitTimeout: TimeSpan.FromSeconds(30),
            RequiresUserLaunch: documentPath is null,
            Notes: documentPath is null ? "Documento do Word sem caminho salvo." : null));
    }

    public Task<AdapterLaunchResult> LaunchAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
        => Task.FromResult(ProcessLaunch.Start(plan, "Falha ao iniciar o Word."));

    public double ScoreCandidate(WindowSnapshot snapshot, AdapterWindowInfo candidate, ContentDescriptor? candidateContent = null)
    {
        if (!CanHandle(candidate))
        {
            return 0;
        }

        // Both paths known: the document decides; otherwise the title is the evidence.
        var expectedPath = PayloadPath(snapshot.ContentPayloadJson);
        var actualPath = PayloadPath(candidateContent?.PayloadJson);
        if (expectedPath is not null && actualPath is not null)
        {
            return PathNormalization.SamePath(expectedPath, actualPath) ? 1.0 : 0;
        }

        return WindowTitleText.Score(snapshot.WindowTitle, candidate.Title);
    }

    public Task<AdapterLaunchResult> RestoreInternalStateAsync(WindowSnapshot snapshot, AdapterWindowInfo candidate, CancellationToken cancellationToken = default)
        => Task.FromResult(new AdapterLaunchResult(true, Hwnd: candidate.Hwnd));

    private static string? PayloadPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(payload);
            return json.RootElement.TryGetProperty("documentPath", out var path) && path.ValueKind == JsonValueKind.String
                ? path.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Full name of the document shown in the Word window with this handle, through the running
    /// Word.Application; null when Word is not registered, busy, or the document was never saved.
    /// </summary>
    private static string? QueryDocumentPath(nint hwnd)
    {
        object? word = null;
        object? windows = null;
        try
        {
            var wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType is null)
            {
                return null;
            }

            var clsid = wordType.GUID;
            GetActiveObject(ref clsid, 0, out word);
            windows = GetProperty(word, "Windows");
            if (windows is not IEnumerable all)
            {
                return null;
            }

            foreach (var item in all)
            {
                object? document = null;
                try
                {
                    if (item is null || Convert.ToInt64(GetProperty(item, "Hwnd")) != hwnd)
                    {
                        continue;
                    }

                    // An unsaved document has an empty Path, and its FullName is only its name.
                    document = GetProperty(item, "Document");
                    return document is not null && GetProperty(document, "Path") is string { Length: > 0 }
                        ? GetProperty(document, "FullName") as string
                        : null;
                }
                finally
                {
                    Release(document);
                    Release(item);
                }
            }
        }
        catch (Exception)
        {
            // Word not running (no active object) or refusing the call: the title stays the key.
        }
        finally
        {
            Release(windows);
            Release(word);
        }

        return null;
    }

    private static object? GetProperty(object target, string member) =>
        target.GetType().InvokeMember(member, BindingFlags.GetProperty, null, target, null);

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid rclsid, nint pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);
}
