using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ListGrantedAccess;

/// <summary>
/// The rights that could grant access — whom and which profiles.
/// </summary>
public sealed record ListGrantedAccessOutput(
    IReadOnlyList<GrantedAccessEntry> People,
    IReadOnlyList<AccessArea> Areas,
    IReadOnlyList<AccessProfile> Grantable,
    bool IsAdministrator);
