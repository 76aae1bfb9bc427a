/*
 * Three outcomes of a restore-plan confirmation: cancelled, preview closed, or execute.
 */
namespace ProjectDesk.App;

public enum RestorePlanConfirmed
{
    Cancelled,
    PreviewClosed,
    Execute,
}
