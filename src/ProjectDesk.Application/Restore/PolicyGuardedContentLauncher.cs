/*
 * Wraps another content launcher and forwards a launch only when the effective restore policy is
 * ExplicitRestore. Any other policy is logged as a warning and answered with a failed result, so
 * the inner launcher never runs. The policy comes from a supplied delegate when one was given,
 * otherwise from the request itself.
 */
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Logging;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Recusa o lançamento de conteúdo fora do ciclo
/// completo (Enforce).
/// </summary>
public sealed class PolicyGuardedContentLauncher : IContentLauncher
{
    private readonly IContentLauncher _inner;
    /// <summary>
    /// Null when built with the single-argument constructor; then each request's own Policy
    /// decides.
    /// </summary>
    private readonly Func<RestoreExecutionPolicy>? _policyOverride;

    public PolicyGuardedContentLauncher(IContentLauncher inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public PolicyGuardedContentLauncher(IContentLauncher inner, Func<RestoreExecutionPolicy> policy)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _policyOverride = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Fixes one policy for every call by capturing it in a delegate.
    /// </summary>
    public PolicyGuardedContentLauncher(IContentLauncher inner, RestoreExecutionPolicy policy)
        : this(inner, () => policy)
    {
    }

    public Task<ContentLaunchResult> LaunchAsync(ContentLaunchRequest request, CancellationToken cancellationToken = default)
    {
        // The override always wins over request.Policy when present.
        var policy = _policyOverride?.Invoke() ?? request.Policy;
        // Every policy other than ExplicitRestore blocks the launch, returning a failed result instead of
        // throwing.
        if (policy != RestoreExecutionPolicy.ExplicitRestore)
        {
            LogBootstrap.Restore.Warning(
                "Blocked content launch under {Policy} for {File} ({Reason})",
                policy,
                request.FileName,
                request.Reason ?? "unspecified");
            return Task.FromResult(ContentLaunchResult.Failed($"Lançamento bloqueado sob política {policy}."));
        }

        return _inner.LaunchAsync(request, cancellationToken);
    }
}
