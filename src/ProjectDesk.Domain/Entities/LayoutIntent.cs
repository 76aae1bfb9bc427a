using ProjectDesk.Domain.Enums;

namespace ProjectDesk.Domain.Entities;

/// <summary>
/// A durable "this window should exist here" receipt. The intent exists
/// WITHOUT a HWND because the window may not be open yet.
///
/// Only one intent per (ProjectSpace, Layout) is active at a time (IsActive).
/// Superseded intents are retained for evidence/undo but marked inactive.
/// </summary>
public sealed class LayoutIntent
{
    public Guid Id { get; set; }

    /// <summary>The receipt snapshot this intent was derived from (by capture or restore).</summary>
    public Guid SnapshotId { get; set; }

    /// <summary>
    /// CreatedAt orders superseded intents against the active one when they are kept for evidence
    /// or undo.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>What caused this intent to be created.</summary>
    public LayoutIntentSource Source { get; set; }

    /// <summary>True for the single active intent. Superseded ones are false.</summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Entries starts as an empty list, so an intent built without entries iterates as empty
    /// instead of throwing on null.
    /// </summary>
    public ICollection<LayoutIntentEntry> Entries { get; set; } = new List<LayoutIntentEntry>();
}
