/*
 * Holds the topology profile in effect, whether it is known, and the last diagnostic text, shared
 * by the learning, resolving and coordinating services. One lock guards every read and write.
 */
using ProjectDesk.Domain.Entities;
using ProjectDesk.Domain.Topology;

namespace ProjectDesk.Application.Topology;

/// <summary>
/// Topologia exata da execução atual. Nunca chama Win32; quem ouve
/// WM_DISPLAYCHANGE deve capturar monitores e chamar Set em seguida.
/// </summary>
public sealed class TopologySession
{
    private readonly object _sync = new();
    private MonitorTopologyProfile? _current;
    private bool _isKnown;
    private string? _lastDiagnostic;

    public MonitorTopologyProfile? Current { get { lock (_sync) return _current; } }
    public Guid? CurrentProfileId { get { lock (_sync) return _current?.Id; } }
    public bool IsKnownProfile { get { lock (_sync) return _isKnown; } }
    public string? LastDiagnostic { get { lock (_sync) return _lastDiagnostic; } }

    public void Set(MonitorTopologyProfile profile, bool isKnown, string? diagnostic = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        lock (_sync)
        {
            _current = profile;
            _isKnown = isKnown;
            _lastDiagnostic = diagnostic;
        }
    }

    /// <summary>
    /// Reads all fields under one lock, so the status never mixes values from two Set calls the way
    /// separate property reads could. With no profile, MonitorCount is 0 and IsLegacy is false.
    /// </summary>
    public TopologyStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            return new(
                _current?.Id,
                _current?.FriendlyName,
                _current?.MonitorCount ?? 0,
                _isKnown,
                _current?.IsLegacy ?? false,
                _lastDiagnostic);
        }
    }
}
