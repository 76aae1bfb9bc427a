/*
 * Lists the states a session lifecycle can be in; nothing here restricts which transitions are
 * allowed.
 */
namespace ProjectDesk.Application.Lifecycle;

public enum SessionLifecycleState
{
    Running,
    EndingRequested,
    Frozen,
    ConfirmedEnded,
    Cancelled,
}
