/*
 * Starts the request's file as an operating-system process and reports its process id. An empty
 * file name, a null process and any exception become failed results rather than thrown errors;
 * only cancellation before the start is thrown.
 */
using System.Diagnostics;
using ProjectDesk.Infrastructure.Logging;

namespace ProjectDesk.Application.Restore;

public sealed class ProcessContentLauncher : IContentLauncher
{
    public Task<ContentLaunchResult> LaunchAsync(ContentLaunchRequest request, CancellationToken cancellationToken = default)
    {
        // Checked once up front, so cancellation cannot stop a process that has already started.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(request.FileName))
        {
            return Task.FromResult(ContentLaunchResult.Failed("Nome de arquivo vazio."));
        }

        try
        {
            // A null Arguments or WorkingDirectory becomes an empty string.
            var startInfo = new ProcessStartInfo(request.FileName, request.Arguments ?? string.Empty)
            {
                UseShellExecute = request.UseShellExecute,
                WorkingDirectory = request.WorkingDirectory ?? string.Empty,
            };

            // The using disposes only the local Process handle, and the started program keeps
            // running.
            using var process = Process.Start(startInfo);
            // Process.Start returns null when no new process was started, and that counts as a
            // failure.
            if (process is null)
            {
                LogBootstrap.Restore.Warning(
                    "Content launch returned null for {File} ({Reason})",
                    request.FileName,
                    request.Reason ?? "unspecified");
                return Task.FromResult(ContentLaunchResult.Failed("Process.Start retornou null."));
            }

            return Task.FromResult(ContentLaunchResult.Ok(process.Id));
        }
        catch (Exception ex)
        {
            LogBootstrap.Restore.Warning(
                ex,
                "Content launch failed for {File} ({Reason})",
                request.FileName,
                request.Reason ?? "unspecified");
            return Task.FromResult(ContentLaunchResult.Failed(ex.Message));
        }
    }
}
