/*
 * Defines an asynchronous, cancellable operation that launches content from a request and reports
 * a result object.
 */
namespace ProjectDesk.Application.Restore;

public interface IContentLauncher
{
    Task<ContentLaunchResult> LaunchAsync(
        ContentLaunchRequest request,
        CancellationToken cancellationToken = default);
}
