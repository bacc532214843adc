using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ListGrantedAccess;

/// <summary>
/// One user with access and what they were granted.
/// </summary>
public sealed record GrantedAccessEntry(
    UserIdentity Person,
    string? Name,
    IReadOnlyList<AccessProfile> Profiles,
    IReadOnlyList<string> UnknownProfiles,
    UserIdentity ChangedBy,
    DateTimeOffset ChangedAt,
    string? ChangedByName,
    bool Deactivated = false);
