/*
 * Tests the rules applied when a layout is adopted or learned: the LayoutAdoptionDecision checks
 * on window counts, and which layout entries carry over into a new layout. Through a TestGraph, it
 * also checks how the geometry resolver picks a saved placement for the current monitor topology.
 */
using ProjectDesk.Application.Capture;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Domain.Topology;

namespace ProjectDesk.Tests.Application;

public sealed class DecisionTests
{
    /// <summary>
    /// Worked rows for the three-quarters rule. 10 previous windows need 8, since 10 × 0.75 = 7.5
    /// and 7 fails. With 3 previous, 2 fails against 2.25. 0 to 0 is allowed, but 4 to 0 is not.
    /// </summary>
    [Theory]
    [InlineData(0, 0, true)]
    [InlineData(10, 8, true)]
    [InlineData(10, 7, false)]
    [InlineData(3, 2, false)]
    [InlineData(4, 0, false)]
    public void Healthy_baseline_is_replaced_only_by_three_quarters_of_its_windows(int previous, int next, bool replace)
        => Assert.Equal(replace, LayoutAdoptionDecision.CanReplaceHealthyBaseline(previous, next));

    [Theory]
    [InlineData(false, 1, true)]
    [InlineData(true, 5, false)]
    [InlineData(false, 0, false)]
    public void Initial_layout_needs_no_active_layout_and_a_window(bool hasActive, int windows, bool create)
        => Assert.Equal(create, LayoutAdoptionDecision.CanCreateInitialLayout(hasActive, windows));

    [Fact]
    public void Adoption_carries_unfinished_entries_and_turns_closed_fulfilled_ones_back_to_pending()
    {
        var t0 = DateTimeOffset.UtcNow;
        // Every entry shares t0 and differs only by key, state and arming minutes, so c and C
        // differ just in key case and arming time.
        LayoutIntentEntry Entry(string key, LayoutEntryState state, int minutes = 0) =>
            new() { Id = Guid.NewGuid(), LogicalWindowKey = key, State = state, ArmedAt = t0.AddMinutes(minutes) };
        var pending = Entry("a", LayoutEntryState.Pending);
        var failed = Entry("b", LayoutEntryState.Failed);
        var closedOld = Entry("c", LayoutEntryState.Fulfilled, 1);
        var closedNew = Entry("C", LayoutEntryState.Fulfilled, 2);
        var live = Entry("d", LayoutEntryState.Fulfilled);
        var entries = new[] { pending, failed, closedOld, closedNew, live, Entry("e", LayoutEntryState.Dismissed) };

        // Pending and Failed entries carry over, while Fulfilled and Dismissed ones do not, and
        // nothing is blocked here.
        Assert.True(LayoutAdoptionDecision.TryGetCarryPending(t0, entries, 2, out var carry, out var blocked));
        Assert.False(blocked);
        Assert.Equal(new[] { pending, failed }, carry);
        // Only closedNew comes back from the fulfilled entries whose key is not live, so keys c
        // and C count as one window and the later-armed entry is kept.
        Assert.Equal(new[] { closedNew },
            LayoutAdoptionDecision.MissingFulfilledToPending(entries, new HashSet<string> { "d" }));
    }

    /// <summary>The placement learned for the current monitor topology wins; the legacy one is the fallback.</summary>
    [Theory]
    [InlineData(true, true, 500)]
    [InlineData(false, true, 300)]
    [InlineData(false, false, 100)]
    public async Task Geometry_follows_the_variant_of_the_current_topology(bool currentVariant, bool legacyVariant, int left)
    {
        var graph = new TestGraph();
        var profile = new MonitorTopologyProfile { Id = Guid.NewGuid(), FriendlyName = "2 monitores", MonitorCount = 2 };
        // The topology counts as known only in the row that also stores a variant for its profile.
        graph.Topology.Set(profile, isKnown: currentVariant);
        PlacementVariant Variant(Guid profileId, int x) => new()
        {
            LogicalWindowKey = "code|repo", TopologyProfileId = profileId, LeftPosition = x, TopPosition = 50, Width = 1200, Height = 800,
            ShowState = "Normal", LastSeenAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow
        };
        if (currentVariant)
            await graph.PlacementVariants.UpsertAsync(Variant(profile.Id, 500));
        if (legacyVariant)
            await graph.PlacementVariants.UpsertAsync(Variant(TopologyIdentity.LegacyUnscopedProfileId, 300));
        var saved = new WindowSnapshot { Id = Guid.NewGuid(), LogicalWindowKey = "code|repo", LeftPosition = 100, TopPosition = 10, Width = 640, Height = 480, IsMaximized = true };

        var resolved = await graph.Geometry.ResolveAsync(saved);

        // Row trace: 500 from the current profile's variant, else 300 from the legacy unscoped
        // profile, else the saved 100. A variant's geometry also clears the saved maximized flag,
        // and the saved snapshot itself keeps its 100.
        Assert.Equal(left, resolved.LeftPosition);
        Assert.Equal(left != 100, !resolved.IsMaximized);
        Assert.Equal(100, saved.LeftPosition);
    }
}
