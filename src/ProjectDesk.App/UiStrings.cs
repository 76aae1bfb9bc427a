/*
 * Holds the app's user-facing Portuguese texts as constants: the name, the hero banner, action
 * labels, hints, section headers, and the empty-state messages shown when a list has nothing to
 * display. Because they are compile-time constants, callers in other assemblies embed the values
 * and pick up changes only after recompiling.
 */
namespace ProjectDesk.App;

public static class UiStrings
{
    /// <summary>
    /// The overlay's WindowTitle and LayoutHint spell this name out as their own literals, so
    /// changing it here does not update them.
    /// </summary>
    public const string AppName = "WorkspaceRestore";

    public const string HeroEyebrow = "SEU WORKSPACE, DO SEU JEITO";

    public const string HeroTitle = "Tudo pronto para você continuar.";

    public const string HeroSubtitle =
        "Aprende sozinho onde cada janela fica. No próximo logon, abra só o que precisar — o app reposiciona em silêncio.";

    public const string ActionCapture = "Criar checkpoint";

    public const string ActionPreview = "Pré-visualizar / Restaurar";

    /// <summary>
    /// The Automation constants are longer phrasings of the Action labels for the same two
    /// commands.
    /// </summary>
    public const string AutomationCapture = "Criar checkpoint agora";

    public const string AutomationPreview = "Pré-visualizar restauração";

    public const string CaptureHealthyHint =
        "Checkpoint manual guarda uma cópia protegida para recuperação. O layout desejado continua aprendendo mudanças estáveis. Em segundo plano o app só observa e reposiciona — nunca abre programas sozinho.";

    public const string DashboardDetailsHeader = "Detalhes do ambiente";

    public const string LastCaptureEyebrow = "ESTADO OBSERVADO";

    public const string LayoutEyebrow = "POSICIONAMENTO CONTÍNUO";

    public const string LayoutHint =
        "Conforme você abre programas, o WorkspaceRestore identifica e envia cada janela ao desktop e posição corretos.";

    /// <summary>
    /// Each Empty string is the message for one list and tells the user how that list gets filled.
    /// </summary>
    public const string WorkspacesEmpty =
        "Nenhum workspace ativo. Capture a sessão ou abra áreas virtuais no Windows.";

    public const string ProgramsEmpty =
        "Nenhum programa gerenciável aberto. Abra apps nas áreas virtuais ou capture a sessão.";

    public const string PendingEmpty =
        "Nenhuma pendência — o layout desejado está cumprido ou ainda não foi definido.";

    public const string RestoreEmpty =
        "Nenhuma restauração nesta sessão. Use Pré-visualizar ou Restaurar no Painel para ver o relatório aqui.";

    public const string ClosedSpacesEmpty =
        "Nenhuma área fechada no Windows. Quando você fechar uma área virtual, ela aparece aqui.";

    public const string DeletedWorkspacesEmpty =
        "Nenhum workspace excluído. Exclusões recuperáveis aparecem nesta lista.";

    public const string LiveWindowsEmpty =
        "Nenhuma janela classificada ainda. Clique na aba para atualizar ou capture a sessão.";

    public const string PendingApplyNow = "Aplicar agora";

    public const string PendingDismissAll = "Dispensar todas";

    public const string PendingHint =
        "Agrupadas por programa e, dentro de cada um, por área de trabalho. Com o envio automático ativo, são posicionadas assim que o programa abrir; pausado, use Aplicar agora. Dispensar remove a expectativa.";

    public const string CancelRestore = "Cancelar restauração";

    public const string WorkspacesHeader = "Workspaces";

    /// <summary>
    /// This hint states that the health label carries text as well as color.
    /// </summary>
    public const string WorkspacesHint =
        "Cada workspace corresponde a uma área virtual (fase 1). Saúde reflete o binding com o Windows e o último snapshot. O rótulo de saúde inclui texto (não só cor).";

    public const string LiveWindowsHeader = "Janelas ao vivo";

    public const string ClosedSpacesHeader = "Áreas fechadas no Windows";

    public const string DeletedWorkspacesHeader = "Workspaces excluídos";
}
