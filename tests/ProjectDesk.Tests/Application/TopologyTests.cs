using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Restore;
using ProjectDesk.Application.Services;
using ProjectDesk.Application.Topology;
using ProjectDesk.Domain.Entities;

namespace ProjectDesk.Tests.Application;

/// <summary>
/// Display changes as AppServices.CreateDefault joins them. Off Windows no monitor is enumerated,
/// so the coordinator's stabilization stops at its probe; what it then applies through the
/// enforcer is driven here directly.
/// </summary>
public sealed class TopologyTests
{
    private static readonly MonitorTopologyProfile Profile = new() { Id = Guid.NewGuid(), FriendlyName = "2 monitores", MonitorCount = 2 };

    /// <summary>The editor captured on "Projeto" is held by the active layout, then dragged by the user to another desktop.</summary>
    private static async Task<(TestGraph Graph, LayoutEnforcer Enforcer, string Key)> HeldWindowAsync()
    {
        var graph = new TestGraph();
        graph.Windows.Add(0x101, "notas.txt - Editor", "editor", "C:/Apps/editor.exe", left: 100);
        graph.Desktops.PutWindow(0x101, graph.Desktops.AddDesktop("Projeto").Id);
        var snapshot = await graph.Capture.CaptureOnceAsync(isAutomatic: false);
        var enforcer = graph.CreateEnforcer(new SessionLifecycleService(graph.SessionBoundaries, new SystemClock(), graph.Snapshots));
        await enforcer.ActivateFromInitialLearnAsync(snapshot);
        graph.Windows.Add(0x101, "notas.txt - Editor", "editor", "C:/Apps/editor.exe", left: 300);
        graph.Desktops.PutWindow(0x101, graph.Desktops.AddDesktop("Outra").Id);
        graph.Windows.Placements.Clear();
        return (graph, enforcer, snapshot.WindowSnapshots.Single().LogicalWindowKey);
    }

    /// <summary>
    /// A known topology gets each held window's learned variant (and its desktop back); an unknown
    /// one only gets the saved placement, with no desktop moves.
    /// </summary>
    [Theory]
    [InlineData(true, true, 500, true)]
    [InlineData(true, false, null, false)]
    [InlineData(false, false, 100, false)]
    public async Task Stabilized_topology_is_applied_to_held_windows(bool known, bool variant, int? left, bool movedBack)
    {
        var (graph, enforcer, key) = await HeldWindowAsync();
        graph.Topology.Set(Profile, known);
        if (variant)
            await graph.PlacementVariants.UpsertAsync(new PlacementVariant
            {
                LogicalWindowKey = key, TopologyProfileId = Profile.Id, LeftPosition = 500, TopPosition = 50, Width = 1200, Height = 800,
                ShowState = "Normal", LastSeenAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow
            });

        await (known ? enforcer.ApplyTopologyVariantsAsync() : enforcer.ApplyConservativeTopologyFallbackAsync());

        Assert.Equal(left, graph.Windows.Placements.Select(p => (int?)p.Placement.NormalLeft).LastOrDefault());
        Assert.Equal(movedBack, graph.Desktops.Moves.Count > 0);
    }

    [Fact]
    public async Task Display_change_without_monitors_keeps_the_last_topology_and_moves_nothing()
    {
        var (graph, enforcer, _) = await HeldWindowAsync();
        graph.Topology.Set(Profile, isKnown: false);
        using var coordinator = new TopologyChangeCoordinator(graph.Learning, graph.Topology, enforcer);

        await coordinator.StabilizeAsync();

        Assert.Same(Profile, graph.Topology.Current);
        Assert.Empty(graph.Windows.Placements);
    }
}
