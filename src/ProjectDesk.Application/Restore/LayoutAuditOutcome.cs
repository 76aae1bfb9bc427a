/*
 * Lists the four possible results of a layout audit: verified, missing, misplaced or unresolved.
 */
namespace ProjectDesk.Application.Restore;

public enum LayoutAuditOutcome
{
    Verified,
    Missing,
    Misplaced,
    Unresolved,
}
