/*
 * Checks how RestoreResult.FromWindowResults counts the state of each window and derives the
 * overall status from those states and an optional message.
 */
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Results;

namespace ProjectDesk.Tests.Domain;

public class RestoreResultTests
{
    /// <summary>
    /// Builds a result from bare states; the ids and time are arbitrary, and the message is the
    /// only other input.
    /// </summary>
    private static RestoreResult From(string? message, params RestoreWindowState[] states) =>
        RestoreResult.FromWindowResults(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow, null,
            states.Select(s => new WindowRestoreResult { Status = s }), message);

    [Fact]
    public void Counts_each_state_into_its_counter()
    {
        var result = From(null,
            RestoreWindowState.MatchedExisting, RestoreWindowState.Succeeded, RestoreWindowState.Partial,
            RestoreWindowState.Failed, RestoreWindowState.Skipped, RestoreWindowState.Cancelled, RestoreWindowState.Moved);

        // The four counters add up to 6 of the 7 windows, so one of these states lands in none of
        // them; Cancelled wins overall even with a Failed and a Partial present.
        Assert.Equal((7, 2, 1, 1, 2), (result.TotalWindows, result.RestoredWindows, result.PartialWindows,
            result.FailedWindows, result.SkippedWindows));
        Assert.Equal(RestoreWindowState.Cancelled, result.OverallStatus);
    }

    /// <summary>
    /// No windows gives Succeeded, or Cancelled when a cancel message is given; RequiresUserAction
    /// beside a success wins; Skipped beside successes stays Succeeded; all Failed is Failed;
    /// Launched beside Failed is Partial.
    /// </summary>
    [Theory]
    [InlineData(null, RestoreWindowState.Succeeded)]
    [InlineData("Cancelado pelo usuário", RestoreWindowState.Cancelled)]
    [InlineData(null, RestoreWindowState.RequiresUserAction, RestoreWindowState.Succeeded, RestoreWindowState.RequiresUserAction)]
    [InlineData(null, RestoreWindowState.Succeeded, RestoreWindowState.Succeeded, RestoreWindowState.Skipped)]
    [InlineData(null, RestoreWindowState.Failed, RestoreWindowState.Failed, RestoreWindowState.Failed)]
    [InlineData(null, RestoreWindowState.Partial, RestoreWindowState.Launched, RestoreWindowState.Failed)]
    [InlineData(null, RestoreWindowState.Pending, RestoreWindowState.Failed, RestoreWindowState.Succeeded)]
    public void Overall_status_follows_the_aggregation_rules(string? message, RestoreWindowState expected, params RestoreWindowState[] states)
    {
        Assert.Equal(expected, From(message, states).OverallStatus);
    }
}
