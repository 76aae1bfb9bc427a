/*
 * Starts notepad.exe through the shell and reports success and the process id as an
 * AdapterLaunchResult. The saved ContentKey is passed only when it names an existing file.
 * Exceptions while starting become a failed result carrying the exception message. Cancellation is
 * checked only once, before launching.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Starts Notepad with the saved file path when present.
/// </summary>
public sealed class TestNotepadLauncher
{
    public Task<AdapterLaunchResult> LaunchAsync(
        WindowSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var path = snapshot.ContentKey;
            // The path is quoted so that a path with spaces reaches Notepad as a single argument.
            var args = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? $"\"{path}\""
                : string.Empty;

            var psi = new System.Diagnostics.ProcessStartInfo("notepad.exe", args)
            {
                UseShellExecute = true,
            };
            // Disposing the Process object releases this handle only; Notepad keeps running after
            // the Id has been read.
            using var process = System.Diagnostics.Process.Start(psi);
            return Task.FromResult(new AdapterLaunchResult(process != null, process == null ? "Não foi possível iniciar o Notepad." : null, ProcessId: process?.Id));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new AdapterLaunchResult(false, ex.Message));
        }
    }
}
