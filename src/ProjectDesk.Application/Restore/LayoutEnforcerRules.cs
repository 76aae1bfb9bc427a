using System.Text;
using System.Text.Json;
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Regras puras do imposição de layout (sem Win32/IO), para teste dedicado.
/// Anti-confusão: só concilia aplicativos diferentes; várias janelas da <em>mesma</em>
/// capacidade (várias pastas explorer, várias abas do navegador) sempre ficam
/// inconclusivas até o usuário salvar qual é qual — adivinhar reposicionaria a errada.
/// </summary>
public static class LayoutEnforcerRules
{
    /// <summary>
    /// Zero handles never count; a handle already claimed by another entry is skipped so one window
    /// cannot satisfy two entries, and windows open before the pass are skipped unless
    /// allowPreexisting is set.
    /// </summary>
    public static bool ShouldEvaluateHwnd(nint hwnd, bool allowPreexisting, ISet<nint> claimed, ISet<nint> preexisting) =>
        hwnd != nint.Zero
        && !claimed.Contains(hwnd)
        && (allowPreexisting || !preexisting.Contains(hwnd));

    /// <summary>
    /// Picks the top candidate at or above minScore, but refuses when the runner-up is too close:
    /// scores 0.82 and 0.79 differ by 0.03, under the default 0.05, so nothing is picked.
    /// </summary>
    public static bool TryPickUniqueBest<T>(
        IReadOnlyList<(T Item, double Score)> scored,
        double minScore,
        out T item,
        double ambiguityDelta = 0.05)
    {
        item = default!;
        var ordered = scored
            .Where(x => x.Score >= minScore)
            .OrderByDescending(x => x.Score)
            .ToArray();
        // Empty input or no score reaching minScore returns false with item left at default.
        if (ordered.Length == 0)
        {
            return false;
        }

        // Equal top scores also fail here, so a tie never picks an arbitrary winner.
        if (ordered.Length > 1 && ordered[0].Score - ordered[1].Score < ambiguityDelta)
        {
            return false;
        }

        item = ordered[0].Item;
        return true;
    }

    public static bool MeetsConfidence(double score, double minScore) => score >= minScore;

    // Terceiro estado explícito (além de verificado/fora do lugar): inconclusivo
    // quando a janela viva não foi identificada com confiança.
    public static LayoutAuditOutcome ClassifyAudit(bool hasLiveWindow, bool confident, bool onExpectedDesktop)
    {
        // Order matters: absence is checked first, then position, so a window on the right desktop
        // is Verified even when the match was not confident.
        if (!hasLiveWindow)
        {
            return LayoutAuditOutcome.Missing;
        }

        if (onExpectedDesktop)
        {
            return LayoutAuditOutcome.Verified;
        }

        // Off the expected desktop, only a confident match may be reported as Misplaced; otherwise
        // it stays Unresolved.
        return confident ? LayoutAuditOutcome.Misplaced : LayoutAuditOutcome.Unresolved;
    }

    /// <summary>
    /// Misplaced has no arm of its own and falls through to Unplaced, which makes it placeable
    /// again; current is not read.
    /// </summary>
    public static LayoutEntryState StateFor(LayoutAuditOutcome outcome, LayoutEntryState current) => outcome switch
    {
        LayoutAuditOutcome.Verified   => LayoutEntryState.Fulfilled,
        LayoutAuditOutcome.Unresolved => LayoutEntryState.Ambiguous,
        LayoutAuditOutcome.Missing    => LayoutEntryState.MissingObserved,
        _ => LayoutEntryState.Pending,
    };

    // Pendência (fora do lugar / inconclusivo) precisa de reposicionamento do
    // usuário — nunca pode virar "verificada" sem uma nova atribuição.
    public static bool IsPlaceable(LayoutEntryState state) =>
        state is LayoutEntryState.Pending
            or LayoutEntryState.MissingObserved
            or LayoutEntryState.Ambiguous;

    /// <summary>
    /// Missing and any other outcome share the fallback arm.
    /// </summary>
    public static string NoteFor(LayoutAuditOutcome outcome, bool appIsRunning = false) => outcome switch
    {
        LayoutAuditOutcome.Verified   => "Conferido — já está na área correta.",
        LayoutAuditOutcome.Misplaced  => "Aberto na área errada — será reposicionado.",
        LayoutAuditOutcome.Unresolved => "Janela parecida em outra área — não dá para identificar com segurança.",
        // O aviso certo depende de o programa já estar aberto.
        _ => appIsRunning
            ? "O programa está aberto, mas esta janela não foi encontrada."
            : "Aguardando abertura pelo usuário.",
    };

    /// <summary>Executável para lançar só se o app for instância-em branco e não estiver aberto.</summary>
    public readonly record struct BlankInstanceLaunch(string FileName, string? Arguments = null);

    /// <summary>
    /// Lançamento correto se a janela não está aberta. Apps de instância-em-branco
    /// (Obsidian) abrem o cofre pela linha de comando; apps que gerenciam conteúdo
    /// (explorer/browser) nunca.
    /// </summary>
    /// <remarks>
    /// Caminho do snapshot primeiro: caminhos fixos morrem com o MSIX. Apps da Store
    /// (VS Code, Obsidian) guardam o caminho <c>…\WindowsApps\Package_ver_arq__publisherId\…
    /// </c> que não existe mais; o equivalente imutável é o link
    /// <c>shell:AppsFolder\Package_publisherId!App</c>, derivado aqui do mesmo
    /// caminho. Pacote sem família volta a <c>null</c>.
    /// </remarks>
    public static BlankInstanceLaunch? BlankInstanceLaunchFor(WindowSnapshot? saved, bool windowAlreadyOpen)
    {
        // Nothing is launched when the window is already open or there is no saved snapshot.
        if (windowAlreadyOpen || saved is null)
        {
            return null;
        }

        if (!ProjectDeskWindow.IsBlankInstanceApp(saved.ProcessName, saved.ExecutablePath))
        {
            return null;
        }

        // Adapters that launch on their own, and this program itself, are excluded to avoid a
        // second launch.
        if (ProjectDeskWindow.IsSelfLaunchingAdapter(saved.AdapterId) ||
            ProjectDeskWindow.IsSelf(saved.ProcessName, saved.ExecutablePath))
        {
            return null;
        }

        // The saved path is used as is only while the file still exists; otherwise the Store link
        // is derived from the same path.
        var path = saved.ExecutablePath?.Trim();
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            return new BlankInstanceLaunch(path);
        }

        if (TryStoreAppsFolderTarget(path, out var shellTarget))
        {
            return new BlankInstanceLaunch(shellTarget);
        }

        return null;
    }

    /// <summary>
    /// Converte…\WindowsApps\Package_ver_arq__publisherId\rest em
    /// shell:AppsFolder\Package_publisherId!App.
    /// </summary>
    public static bool TryStoreAppsFolderTarget(string? executablePath, out string shellTarget)
    {
        shellTarget = string.Empty;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Only paths inside a WindowsApps folder are converted; any other path returns false with
        // an empty target.
        const string root = "\\WindowsApps\\";
        var rootPos = executablePath.IndexOf(root, StringComparison.OrdinalIgnoreCase);
        if (rootPos < 0)
        {
            return false;
        }

        var rest = executablePath[(rootPos + root.Length)..];
        // Both slash kinds end the package folder; with no slash the remainder is taken whole.
        var firstSlash = rest.IndexOfAny(['\\', '/']);
        var packageFolder = firstSlash >= 0 ? rest[..firstSlash] : rest;

        // The double underscore must have text on both sides, otherwise the family name cannot be
        // built.
        var sep = packageFolder.IndexOf("__", StringComparison.Ordinal);
        if (sep <= 0 || sep + 2 >= packageFolder.Length)
        {
            return false;
        }

        var leading = packageFolder[..sep];           // Package_ver_arq
        var publisherId = packageFolder[(sep + 2)..]; // hash do publicador

        var firstUnderscore = leading.IndexOf('_');
        // An underscore at position zero or none at all means there is no package name.
        if (firstUnderscore <= 0)
        {
            return false;
        }

        var packageName = leading[..firstUnderscore]; // Package
        // Version and architecture between the first underscore and the separator are dropped, so
        // the link survives package updates.
        var familyName = $"{packageName}_{publisherId}";

        shellTarget = $"shell:AppsFolder\\{familyName}!App";
        return true;
    }

    /// <summary>Destino de <see cref="System.Diagnostics.Process.Start(string, string)"/> para o alvo calculado.</summary>
    public static (string FileName, string Arguments) ToProcessStart(BlankInstanceLaunch launch) =>
        launch.FileName.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            ? ("explorer.exe", launch.FileName)
            : (launch.FileName, launch.Arguments ?? string.Empty);

    /// <summary>
    /// Pasta do Explorer a abrir se o grupo sumiu. Prioridade do caminho
    /// salvo: carga → chave lógica. Pasta ausente volta <c>null</c>.
    /// </summary>
    public static string? ExplorerFolderToOpen(WindowSnapshot? saved, bool folderAlreadyOpen)
    {
        if (folderAlreadyOpen || saved is null)
        {
            return null;
        }

        // Either the adapter or a logical key starting with "explorer|" marks the snapshot as an
        // Explorer folder.
        if (!string.Equals(saved.AdapterId, "explorer", StringComparison.OrdinalIgnoreCase) &&
            !IsExplorerLogicalKey(saved.LogicalWindowKey))
        {
            return null;
        }

        var folder = GetExplorerFolderPath(saved);

        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        // A folder that no longer exists is not opened.
        return !Directory.Exists(folder) ? null : folder;
    }

    /// <summary>
    /// Caminho de pasta do Explorer do snapshot — carga, ou chave lógica
    /// <c>explorer|pasta</c>.
    /// </summary>
    public static string? GetExplorerFolderPath(WindowSnapshot saved)
    {
        // The payload path wins over the logical key; the key is only a fallback.
        var fromPayload = ReadFolderPath(saved.ContentPayloadJson);
        if (!string.IsNullOrWhiteSpace(fromPayload))
        {
            return fromPayload;
        }

        return FolderPathFromLogicalKey(saved.LogicalWindowKey);
    }

    private static bool IsExplorerLogicalKey(string? key) =>
        key is not null && key.StartsWith("explorer|", StringComparison.OrdinalIgnoreCase);

    private static string? FolderPathFromLogicalKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // explorer|<caminho>: o caminho é o segundo segmento.
        var parts = key.Split('|', StringSplitOptions.TrimEntries);
        // Trimmed segments are used, and only the second one is returned, so any further segments
        // are ignored.
        if (parts.Length < 2 || !parts[0].Equals("explorer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(parts[1]))
        {
            return null;
        }

        return parts[1];
    }

    private static string? ReadFolderPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            // A folderPath that is not a JSON string makes GetString throw
            // InvalidOperationException, which this catch does not handle.
            return document.RootElement.TryGetProperty("folderPath", out var f) ? f.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
