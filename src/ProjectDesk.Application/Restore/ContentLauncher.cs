/*
 * Defines the records for launching content: a request names the file, arguments, working
 * directory, shell use and execution policy, and a result reports success with an optional process
 * id, or failure with a message.
 */
using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Application.Restore;

/// <summary>
/// Defaults describe a direct, non-shell launch under the PlacementOnly execution policy.
/// </summary>
public sealed record ContentLaunchRequest(
    string FileName,
    string? Arguments = null,
    string? WorkingDirectory = null,
    bool UseShellExecute = false,
    string? Reason = null,
    string? LogicalWindowKey = null,
    RestoreExecutionPolicy Policy = RestoreExecutionPolicy.PlacementOnly);

public sealed record ContentLaunchResult(
    bool Success,
    int? ProcessId = null,
    string? Message = null)
{
    public static ContentLaunchResult Failed(string message) => new(false, null, message);

    public static ContentLaunchResult Ok(int? processId = null) => new(true, processId);
}
