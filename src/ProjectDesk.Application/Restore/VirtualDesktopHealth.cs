namespace ProjectDesk.Application.Restore;

/// <summary>Virtual desktop backend check result (safe mode when COM is unusable).</summary>
public sealed record VirtualDesktopHealth(
    bool BackendSupportsCurrentBuild,
    bool ComStalled,
    string? Detail = null)
{
    /// <summary>
    /// Safe mode when the backend does not support this Windows build or COM has stalled.
    /// </summary>
    public bool SafeMode => !BackendSupportsCurrentBuild || ComStalled;

    /// <summary>
    /// A COM stall is reported first; Detail replaces the default text only when the build is
    /// unsupported.
    /// </summary>
    public string Reason => ComStalled
        ? "COM de áreas virtuais sem resposta (safe mode)."
        : BackendSupportsCurrentBuild
            ? "OK"
            : (Detail ?? "Backend de áreas virtuais incompatível com este Windows (safe mode).");
}
