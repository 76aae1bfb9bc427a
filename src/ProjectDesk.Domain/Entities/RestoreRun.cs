namespace ProjectDesk.Domain.Entities;

public sealed class RestoreRun
{
    public Guid Id { get; set; }

    /// <summary>The session snapshot this run attempted to restore to.</summary>
    public Guid SnapshotId { get; set; }

    public string Status { get; set; } = string.Empty;

    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// FinishedAt stays null while the run is in progress or if it never completed.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>
    /// The restored, partial and failed counters are separate tallies kept alongside TotalWindows.
    /// </summary>
    public int TotalWindows { get; set; }
    public int RestoredWindows { get; set; }
    public int PartialWindows { get; set; }
    public int FailedWindows { get; set; }

    /// <summary>JSON breakdown of per-window results for diagnostics.</summary>
    public string? DetailsJson { get; set; }
}
