/*
 * Builds and owns the application's whole service graph. CreateDefault first sets up logging and
 * migrates the database, then builds SQLite repositories that all share one connection factory. It
 * loads settings once and turns their values into timing parameters, wraps virtual-desktop access
 * in an STA COM executor, and builds the capture, restore, monitoring, layout, adoption and
 * topology services on top of those pieces. Several links are injected through setters after
 * construction because some services need each other. The finished instance exposes every service
 * as a read-only property, and Dispose stops the long-running components.
 */
using ProjectDesk.Adapters.Abstractions;
using ProjectDesk.Application.Capture;
using ProjectDesk.Application.Lifecycle;
using ProjectDesk.Application.Privacy;
using ProjectDesk.Application.Restore;
using ProjectDesk.Application.Services;
using ProjectDesk.Application.Topology;
using ProjectDesk.Application.Workspaces;
using ProjectDesk.Infrastructure.Display;
using ProjectDesk.Infrastructure.Logging;
using ProjectDesk.Infrastructure.Sqlite;
using ProjectDesk.Infrastructure.Startup;
using ProjectDesk.Infrastructure.VirtualDesktop;
using ProjectDesk.Infrastructure.VirtualDesktop.Abstractions;
using ProjectDesk.Infrastructure.VirtualDesktop.PrivateApi;
using ProjectDesk.Win32;

namespace ProjectDesk.Application.Composition;

/// <summary>
/// Composition root: the one place concrete implementations are wired together.
/// </summary>
/// <remarks>
/// Infrastructure and application services are constructed eagerly and injected down
/// through every feature.
/// </remarks>
public sealed class AppServices : IDisposable
{
    // Held here only so Dispose() can stop the STA worker thread deterministically; the coordinators
    // receive this executor through their own constructors and never need the concrete type.
    private readonly StaComExecutor _comExecutor;

    /// <summary>
    /// Private so that an instance only comes from CreateDefault, which fixes the wiring order; the
    /// constructor stores its arguments without validating them.
    /// </summary>
    private AppServices(
        SqliteConnectionFactory connections,
        ISnapshotRepository snapshots,
        ProjectSpaceRepository projectSpaces,
        RestoreRunRepository restoreRuns,
        LayoutIntentRepository layouts,
        IVirtualDesktopService virtualDesktops,
        IWindowService windows,
        MonitorMapper monitors,
        IReadOnlyList<IApplicationAdapter> adapters,
        CaptureCoordinator capture,
        RestoreCoordinator restore,
        WindowMonitorService monitoring,
        SnapshotHistoryPolicy history,
        LayoutEnforcer layoutEnforcer,
        LayoutAdoptionPolicy adoption,
        WorkspaceCatalog workspaces,
        LocalDataMaintenance localData,
        StaComExecutor comExecutor,
        PlacementMemoryRepository placementMemory,
        SessionBoundaryRepository sessionBoundaries,
        ISessionLifecycle sessionLifecycle,
        TopologySession topologySession,
        TopologyProfileRepository topologyProfiles,
        PlacementVariantRepository placementVariants,
        WindowRoutingMemoryRepository windowRouting,
        PlacementLearningService placementLearning,
        PlacementGeometryResolver geometryResolver,
        SelfMoveGuard selfMoveGuard,
        TopologyChangeCoordinator topologyChanges)
    {
        Connections = connections;
        Snapshots = snapshots;
        ProjectSpaces = projectSpaces;
        RestoreRuns = restoreRuns;
        Layouts = layouts;
        VirtualDesktops = virtualDesktops;
        Windows = windows;
        Monitors = monitors;
        Adapters = adapters;
        Capture = capture;
        Restore = restore;
        Monitoring = monitoring;
        History = history;
        LayoutEnforcer = layoutEnforcer;
        Adoption = adoption;
        Workspaces = workspaces;
        LocalData = localData;
        PlacementMemory = placementMemory;
        SessionBoundaries = sessionBoundaries;
        SessionLifecycle = sessionLifecycle;
        Topology = topologySession;
        TopologyProfiles = topologyProfiles;
        PlacementVariants = placementVariants;
        WindowRouting = windowRouting;
        PlacementLearning = placementLearning;
        GeometryResolver = geometryResolver;
        SelfMoveGuard = selfMoveGuard;
        TopologyChanges = topologyChanges;
        _comExecutor = comExecutor;
    }

    /// <summary>
    /// Whether the virtual-desktop COM executor reports that its operations are stalled.
    /// </summary>
    public bool VirtualDesktopStalled => _comExecutor.IsStalled;

    /// <summary>
    /// Whether the restore side currently runs virtual-desktop operations in safe mode.
    /// </summary>
    public bool VirtualDesktopSafeMode => Restore.GetVirtualDesktopHealth().SafeMode;

    /// <summary>
    /// Each property returns the single instance built in CreateDefault; they are get-only and set
    /// only in the constructor, so callers share these objects with the coordinators wired to them.
    /// </summary>
    public SqliteConnectionFactory Connections { get; }

    public ISnapshotRepository Snapshots { get; }

    public ProjectSpaceRepository ProjectSpaces { get; }

    public RestoreRunRepository RestoreRuns { get; }

    public LayoutIntentRepository Layouts { get; }

    public IVirtualDesktopService VirtualDesktops { get; }

    public IWindowService Windows { get; }

    public MonitorMapper Monitors { get; }

    /// <summary>
    /// This is the adapter array sorted by Priority, the same ordered array handed to capture,
    /// matching, planning and restore.
    /// </summary>
    public IReadOnlyList<IApplicationAdapter> Adapters { get; }

    public CaptureCoordinator Capture { get; }

    public RestoreCoordinator Restore { get; }

    public WindowMonitorService Monitoring { get; }

    public SnapshotHistoryPolicy History { get; }

    public LayoutEnforcer LayoutEnforcer { get; }

    public LayoutAdoptionPolicy Adoption { get; }

    public WorkspaceCatalog Workspaces { get; }

    public LocalDataMaintenance LocalData { get; }

    public PlacementMemoryRepository PlacementMemory { get; }

    public SessionBoundaryRepository SessionBoundaries { get; }

    public ISessionLifecycle SessionLifecycle { get; }

    public TopologySession Topology { get; }

    public TopologyProfileRepository TopologyProfiles { get; }

    public PlacementVariantRepository PlacementVariants { get; }

    public WindowRoutingMemoryRepository WindowRouting { get; }

    public PlacementLearningService PlacementLearning { get; }

    public PlacementGeometryResolver GeometryResolver { get; }

    public SelfMoveGuard SelfMoveGuard { get; }

    public TopologyChangeCoordinator TopologyChanges { get; }

    /// <summary>
    /// Builds the object graph from the registered adapters.
    /// </summary>
    public static AppServices CreateDefault(IEnumerable<IApplicationAdapter> adapters)
    {
        // The null check runs before logging or migration, so a null argument throws with no side
        // effects.
        ArgumentNullException.ThrowIfNull(adapters);
        // Logging is initialized before anything else, so the later log calls in the COM failure
        // callback and the topology probe handler have loggers.
        LogBootstrap.Initialize();

        var connections = new SqliteConnectionFactory();
        // Migrations complete synchronously before any repository is constructed, so every
        // repository below starts against the migrated schema.
        new MigrationRunner(connections).Migrate();

        var snapshots = new SnapshotRepository(connections);
        var projectSpaces = new ProjectSpaceRepository(connections);
        var restoreRuns = new RestoreRunRepository(connections);
        var layouts = new LayoutIntentRepository(connections);
        var placementMemory = new PlacementMemoryRepository(connections);
        var topologyProfiles = new TopologyProfileRepository(connections);
        var placementVariants = new PlacementVariantRepository(connections);
        var windowRouting = new WindowRoutingMemoryRepository(connections);
        // This single TopologySession is shared by the geometry resolver, placement learning and
        // the topology-change coordinator.
        var topology = new TopologySession();
        // The self-move ignore window scales with the stable-placement window (5 s margin, 12 s floor)
        // rather than a fixed value.
        var initialSettings = ProjectDesk.Application.Settings.AppSettings.LoadAsync().GetAwaiter().GetResult();
        // The ignore window is max(12, StablePlacementSeconds + 5) seconds. For example, 10 gives
        // max(12, 15) = 15 s and 5 gives max(12, 10) = 12 s. Settings are read once here by
        // blocking on LoadAsync, and the same values feed history, monitoring and adoption below.
        var selfMoveGuard = new SelfMoveGuard(TimeSpan.FromSeconds(Math.Max(12, initialSettings.StablePlacementSeconds + 5)));
        var sessionBoundaries = new SessionBoundaryRepository(connections);
        // The session lifecycle is later shared with the layout enforcer, monitoring and
        // topology-change coordinator.
        var sessionLifecycle = new SessionLifecycleService(sessionBoundaries, new ProjectDesk.Application.Services.SystemClock(), snapshots);

        // Detected once at startup; CompatibilityOk configures the backend and, with
        // CompatibilityDetail, is frozen into the health probe.
        var windowsVersion = WindowsVersionDetector.Detect();
        // Virtual-desktop COM calls run on a dedicated, named STA thread.
        var comExecutor = new StaComExecutor(onFailure: (message, ex) =>
        {
            // Failures reported without an exception are logged as warnings, and those carrying an
            // exception are logged at debug level.
            if (ex is null)
            {
                LogBootstrap.VirtualDesktop.Warning(message);
            }
            else
            {
                LogBootstrap.VirtualDesktop.Debug(ex, message);
            }
        }, threadName: "VirtualDesktop-STA");

        // The private-API backend, public manager and STA executor are combined here, and every
        // other consumer sees only the IVirtualDesktopService interface.
        IVirtualDesktopService virtualDesktops = new VirtualDesktopService(
            new MScholtesVirtualDesktopBackend(windowsVersion.CompatibilityOk),
            new PublicVirtualDesktopManager(),
            comExecutor);
        var windows = new ProjectDesk.Application.Services.WindowService();
        var monitors = new MonitorMapper();

        // Adapters are ordered by ascending Priority and materialized once; OrderBy is stable, so
        // adapters with equal priority keep their input order.
        var adapterArray = adapters.OrderBy(a => a.Priority).ToArray();

        var capture = new CaptureCoordinator(windows, virtualDesktops, snapshots, projectSpaces, monitors, adapterArray);
        // The matcher and reconciler are each built once and shared by the planner, the restore
        // coordinator and the layout enforcer.
        var matcher = new WindowMatcher(adapterArray, virtualDesktops);
        var reconciler = new DesktopReconciler(virtualDesktops, projectSpaces);
        var planner = new RestorePlanner(windows, virtualDesktops, reconciler, matcher, monitors, adapterArray);
        var contentLauncher = new PolicyGuardedContentLauncher(new ProcessContentLauncher());
        // The same resolver goes to restore and the enforcer and is exposed as GeometryResolver.
        var geometry = new PlacementGeometryResolver(placementVariants, topology);
        var restore = new RestoreCoordinator(
            snapshots, restoreRuns, windows, virtualDesktops, reconciler, matcher, monitors, adapterArray,
            planner, contentLauncher, layouts, geometry, selfMoveGuard);
        // Retention uses SnapshotRecentCount and SnapshotRetentionDays from the startup settings
        // snapshot.
        var history = new SnapshotHistoryPolicy(snapshots, connections, layouts, initialSettings.SnapshotRecentCount, initialSettings.SnapshotRetentionDays, placementMemory, placementVariants);
        var localData = new LocalDataMaintenance(connections, layouts);
        var placementLearning = new PlacementLearningService(
            topologyProfiles, windowRouting, placementVariants, placementMemory, topology, selfMoveGuard, monitors);

        // Monitoring is built after capture, history and placement learning because it takes all
        // three; its debounce and reconcile timings come from the startup settings.
        var monitoring = new WindowMonitorService(
            capture, snapshots, initialSettings.DebounceMs, initialSettings.ReconcileSeconds, initialSettings.HealthyMarkSeconds, history, placementMemory, placementLearning);
        // Restore exists before monitoring, so it receives the monitoring service through a
        // setter.
        restore.SetMonitoringService(monitoring);

        // The lambda is evaluated on each query, so the stalled flag reflects the executor at that
        // moment, while compatibility values stay those detected at startup;
        // VirtualDesktopSafeMode reads through this probe.
        restore.SetVirtualDesktopHealthProbe(() => new VirtualDesktopHealth(
            windowsVersion.CompatibilityOk, comExecutor.IsStalled, windowsVersion.CompatibilityDetail));

        var enforcer = new LayoutEnforcer(
            layouts, snapshots, projectSpaces, windows, virtualDesktops, reconciler, matcher, restore,
            placementMemory: placementMemory, sessionLifecycle: sessionLifecycle,
            geometryResolver: geometry, selfMoveGuard: selfMoveGuard);
        // The enforcer's constructor takes restore, and restore needs the enforcer, so this
        // back-reference can only be set once both exist.
        restore.SetLayoutEnforcer(enforcer);
        var topologyChanges = new TopologyChangeCoordinator(placementLearning, topology, enforcer, sessionLifecycle);
        var adoption = new LayoutAdoptionPolicy(
            capture, snapshots, layouts, enforcer, initialSettings.StablePlacementSeconds,
            initialSettings.StalePendingHours, initialSettings.AutoLearnInitialLayout);
        // Adoption depends on the enforcer, which is built after monitoring, so monitoring
        // receives it (and the session lifecycle) here.
        monitoring.SetAdoptionPolicy(adoption, initialSettings.StablePlacementSeconds);
        monitoring.SetSessionLifecycle(sessionLifecycle);
        var workspaces = new WorkspaceCatalog(projectSpaces, snapshots, virtualDesktops);

        try
        {
            // The initial topology probe blocks startup; any exception is logged at debug level
            // and swallowed, so construction still completes.
            placementLearning.EnsureCurrentTopologyAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogBootstrap.Capture.Debug(ex, "Initial topology probe failed.");
        }

        return new AppServices(
            connections,
            snapshots,
            projectSpaces,
            restoreRuns,
            layouts,
            virtualDesktops,
            windows,
            monitors,
            adapterArray,
            capture,
            restore,
            monitoring,
            history,
            enforcer,
            adoption,
            workspaces,
            localData,
            comExecutor,
            placementMemory,
            sessionBoundaries,
            sessionLifecycle,
            topology,
            topologyProfiles,
            placementVariants,
            windowRouting,
            placementLearning,
            geometry,
            selfMoveGuard,
            topologyChanges);
    }

    /// <summary>
    /// Topology changes, the enforcer and monitoring are disposed before the COM executor, and
    /// logging shuts down last, after every other component.
    /// </summary>
    public void Dispose()
    {
        TopologyChanges.Dispose();
        LayoutEnforcer.Dispose();
        Monitoring.Dispose();
        // The executor is stopped only after the services holding the virtual-desktop service that
        // runs on it have been disposed.
        _comExecutor.Dispose();
        LogBootstrap.Shutdown();
    }
}
