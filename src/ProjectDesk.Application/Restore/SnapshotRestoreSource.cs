/*
 * Chooses which saved session to restore from: the latest snapshot if it kept enough windows
 * compared with the healthy one, otherwise the healthy one. Whichever is non-null wins when the
 * other is missing.
 */
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Application.Restore;

public static class SnapshotRestoreSource
{
    public static SessionSnapshot? Choose(SessionSnapshot? healthy, SessionSnapshot? latest)
    {
        if (healthy == null)
        {
            return latest;
        }

        if (latest == null || latest.Id == healthy.Id)
        {
            return healthy;
        }

        var healthyCount = WindowCount(healthy);
        var latestCount = WindowCount(latest);
        // A healthy snapshot with 10 windows needs at least ceil(6.0)=6 in the latest. One with 2
        // windows still needs 3, because of the floor.
        var minExpected = Math.Max(3, (int)Math.Ceiling(healthyCount * 0.6));
        if (latestCount >= minExpected)
        {
            return latest;
        }

        return healthy;
    }

    private static int WindowCount(SessionSnapshot snapshot)
        => snapshot.WindowSnapshots.Count > 0
            ? snapshot.WindowSnapshots.Count
            : 0;
}
