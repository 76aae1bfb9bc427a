namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Named profile that identifies a set of monitors that were
/// present in the user's environment.
/// </summary>
public sealed class MonitorTopologyProfile
{
    public Guid Id { get; set; }

    /// <summary>
    /// Canonical monitor bundle identity.
    /// </summary>
    public string CanonicalIdentity { get; set; } = string.Empty;

    /// <summary>
    /// Stable digest of <see cref="CanonicalIdentity"/>.
    /// </summary>
    public string IdentityHash { get; set; } = string.Empty;

    public string FriendlyName { get; set; } = string.Empty;

    /// <summary>
    /// Expected monitor count for this environment.
    /// </summary>
    public int MonitorCount { get; set; }

    /// <summary>
    /// Primary monitor's stable ID for priority matching.
    /// </summary>
    public string? PrimaryStableId { get; set; }

    /// <summary>
    /// Rich fingerprint JSON.
    /// </summary>
    public string? FingerprintJson { get; set; }

    /// <summary>
    /// Legacy identity — preserved for backward compat.
    /// </summary>
    public string? LegacyTopologyHash { get; set; }

    /// <summary>
    /// IsLegacy marks profiles kept from the older identity scheme, and LegacyTopologyHash holds
    /// that older key next to the newer identity.
    /// </summary>
    public bool IsLegacy { get; set; }
    /// <summary>
    /// FirstSeenAt and LastSeenAt bound when this monitor set was observed. LastSeenAt should never
    /// come before FirstSeenAt.
    /// </summary>
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}
