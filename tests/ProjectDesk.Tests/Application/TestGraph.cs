/*
 * Builds the repositories and services over a freshly migrated SQLite file in its own folder, with
 * fakes standing in for windows, virtual desktops and content launching. Property initializers
 * (the fakes, Topology, Guard) run before the constructor body, so they already exist when passed
 * into the repositories and services built there. One matcher, reconciler, guard and placement
 * store are shared by capture, restore, learning and any enforcer. The helpers store snapshots,
 * activate layouts and build history policies with test-chosen limits. FakeContentLauncher records
 * every request and succeeds only for files that exist.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Adapters.Generic;
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Privacy;
using ProjectDesk.Application.Restore;
using ProjectDesk.Application.Topology;
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Enums;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Sqlite;

namespace ProjectDesk.Tests.Application;

/// <summary>
/// The persistence side of AppServices.CreateDefault over a migrated database file in a fresh
/// folder: the same repositories and services, joined the same way.
/// </summary>
internal sealed class TestGraph
{
    public TestGraph()
    {
        Folder = TestEnvironment.NewFolder();
        Connections = new SqliteConnectionFactory(Path.Combine(Folder, "projectdesk.db"));
        // Migration runs before any repository is used, so the schema exists for every test.
        new MigrationRunner(Connections).Migrate();
        Snapshots = new SnapshotRepository(Connections);
        Layouts = new LayoutIntentRepository(Connections);
        PlacementMemory = new PlacementMemoryRepository(Connections);
        PlacementVariants = new PlacementVariantRepository(Connections);
        SessionBoundaries = new SessionBoundaryRepository(Connections);
        LocalData = new LocalDataMaintenance(Connections, Layouts);
        Geometry = new PlacementGeometryResolver(PlacementVariants, Topology);
        ProjectSpaces = new ProjectSpaceRepository(Connections);
        IApplicationAdapter[] adapters = [new GenericAdapter()];
        var monitors = new MonitorMapper();
        Capture = new CaptureCoordinator(Windows, Desktops, Snapshots, ProjectSpaces, monitors, adapters);
        // Kept in fields because CreateEnforcer reuses the same matcher and reconciler that
        // Restore uses.
        _matcher = new WindowMatcher(adapters, Desktops);
        _reconciler = new DesktopReconciler(Desktops, ProjectSpaces);
        var planner = new RestorePlanner(Windows, Desktops, _reconciler, _matcher, monitors, adapters);
        // Restore launches go through the policy wrapper around the fake launcher.
        Restore = new RestoreCoordinator(
            Snapshots, new RestoreRunRepository(Connections), Windows, Desktops, _reconciler, _matcher, monitors, adapters,
            planner, new PolicyGuardedContentLauncher(Launcher), Layouts, Geometry, Guard);
        // Learning shares the variant and memory stores, Topology and Guard with Geometry and
        // Restore.
        Learning = new PlacementLearningService(new TopologyProfileRepository(Connections), new WindowRoutingMemoryRepository(Connections),
            PlacementVariants, PlacementMemory, Topology, Guard, monitors);
    }

    private readonly WindowMatcher _matcher;
    private readonly DesktopReconciler _reconciler;

    public FakeWindowService Windows { get; } = new();
    public FakeVirtualDesktopService Desktops { get; } = new();
    public FakeContentLauncher Launcher { get; } = new();
    public ProjectSpaceRepository ProjectSpaces { get; }
    public CaptureCoordinator Capture { get; }
    public RestoreCoordinator Restore { get; }

    public string Folder { get; }
    public SqliteConnectionFactory Connections { get; }
    public SnapshotRepository Snapshots { get; }
    public LayoutIntentRepository Layouts { get; }
    public PlacementMemoryRepository PlacementMemory { get; }
    public PlacementVariantRepository PlacementVariants { get; }
    public SessionBoundaryRepository SessionBoundaries { get; }
    public LocalDataMaintenance LocalData { get; }
    public TopologySession Topology { get; } = new();
    public PlacementGeometryResolver Geometry { get; }
    public SelfMoveGuard Guard { get; } = new(TimeSpan.FromSeconds(12));
    public PlacementLearningService Learning { get; }

    /// <summary>The layout enforcer over this graph, closing the cycle with Restore as AppServices.CreateDefault does.</summary>
    public LayoutEnforcer CreateEnforcer(ISessionLifecycle? lifecycle = null)
    {
        // The enforcer needs Restore in its constructor, so Restore cannot take the enforcer in
        // its own and is given it afterwards.
        var enforcer = new LayoutEnforcer(Layouts, Snapshots, ProjectSpaces, Windows, Desktops, _reconciler, _matcher, Restore,
            placementMemory: PlacementMemory, sessionLifecycle: lifecycle, geometryResolver: Geometry, selfMoveGuard: Guard);
        Restore.SetLayoutEnforcer(enforcer);
        return enforcer;
    }

    /// <summary>
    /// Each call builds a new policy with the given limits over the same stores.
    /// </summary>
    public SnapshotHistoryPolicy History(int recentCount, int retentionDays) =>
        new(Snapshots, Connections, Layouts, recentCount, retentionDays, PlacementMemory, PlacementVariants);

    /// <summary>Stores a snapshot with one window per title.</summary>
    public async Task<SessionSnapshot> SaveSnapshotAsync(DateTimeOffset updatedAt, bool healthy = false, params string[] titles)
    {
        // CreatedAt and UpdatedAt are both set to the given time.
        var snapshot = new SessionSnapshot { Id = Guid.NewGuid(), CreatedAt = updatedAt, UpdatedAt = updatedAt, IsHealthy = healthy };
        foreach (var title in titles)
        {
            snapshot.WindowSnapshots.Add(new WindowSnapshot
            {
                Id = Guid.NewGuid(), AdapterId = "generic", LogicalWindowKey = "generic|" + title, ProcessName = "app",
                WindowTitle = title, ZOrderIndex = snapshot.WindowSnapshots.Count, LastSeenAt = updatedAt
            });
        }
        await Snapshots.SaveCurrentStateAsync(snapshot);
        return snapshot;
    }

    /// <summary>Activates a layout on the baseline snapshot with entries for the given windows.</summary>
    public Task ActivateLayoutAsync(Guid baselineSnapshotId, params Guid[] windowSnapshotIds) => Layouts.ActivateAsync(new LayoutIntent
    {
        Id = Guid.NewGuid(),
        SnapshotId = baselineSnapshotId,
        CreatedAt = DateTimeOffset.UtcNow,
        Source = LayoutIntentSource.AutoAdopt,
        Entries = windowSnapshotIds.Select(w => new LayoutIntentEntry
        {
            Id = Guid.NewGuid(), WindowSnapshotId = w, ProjectSpaceId = Guid.NewGuid(), ArmedAt = DateTimeOffset.UtcNow,
            LogicalWindowKey = "key", AdapterId = "generic"
        }).ToList()
    });
}

/// <summary>
/// Records each launch request. Like a process start, it fails for a file that does not exist;
/// otherwise it reports process 4242 and runs OnLaunch.
/// </summary>
internal sealed class FakeContentLauncher : IContentLauncher
{
    public const int ProcessId = 4242;

    public List<ContentLaunchRequest> Requests { get; } = new();

    /// <summary>Runs for each launch, e.g. to add the window the launched program would open.</summary>
    public Action<ContentLaunchRequest>? OnLaunch { get; set; }

    /// <summary>
    /// The request is recorded before the existence check, so failed launches appear in Requests
    /// too; FileName is checked against the real filesystem, so a test wanting success must create
    /// the file.
    /// </summary>
    public Task<ContentLaunchResult> LaunchAsync(ContentLaunchRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        if (!File.Exists(request.FileName))
            return Task.FromResult(ContentLaunchResult.Failed("Arquivo não encontrado."));
        // OnLaunch runs only after the file check passes.
        OnLaunch?.Invoke(request);
        return Task.FromResult(ContentLaunchResult.Ok(ProcessId));
    }
}
