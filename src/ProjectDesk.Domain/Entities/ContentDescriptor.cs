namespace ProjectDesk.Domain.Entities;

/// <summary>
/// App-supplied user-visible content identity.
/// </summary>
public sealed record ContentDescriptor(
    string ContentType,
    string ContentKey,
    string PayloadJson);
