/*
 * Immutable record reporting a topology profile's identity, monitor count and diagnostics.
 */
namespace ProjectDesk.Application.Topology;

public sealed record TopologyStatusSnapshot(
    Guid? ProfileId,
    string FriendlyName,
    int MonitorCount,
    bool IsKnown,
    bool IsLegacy,
    string Diagnostic);
