namespace ProjectDesk.Domain.Topology;

/// <summary>
/// Well-known topology profile ids.
/// </summary>
public static class TopologyIdentity
{
    /// <summary>
    /// Profile of placement variants learned before topology scoping existed; an unset profile id
    /// reads as this one.
    /// </summary>
    public static readonly Guid LegacyUnscopedProfileId = Guid.Empty;
}
