/*
 * Defines a two-step desktop reconciliation contract: preview it, then apply it, optionally
 * limited to a set of space ids.
 */
namespace ProjectDesk.Application.Restore;

public interface IDesktopReconciler
{
    Task<DesktopReconcilePreview> PreviewAsync(
        CancellationToken cancellationToken = default,
        IReadOnlySet<Guid>? requiredSpaceIds = null);

    /// <summary>
    /// With no arguments, requiredSpaceIds is null and allowCreate is true; the result is a
    /// Guid-to-Guid dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Guid>> ReconcileAsync(
        CancellationToken cancellationToken = default,
        IReadOnlySet<Guid>? requiredSpaceIds = null,
        bool allowCreate = true);
}
