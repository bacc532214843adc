using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// The access a person is given: the profiles granted, and who granted them when.
/// </summary>
/// <param name="Person">
/// The person the access is given to.
/// </param>
/// <param name="Profiles">The set of profiles granted.</param>
/// <param name="ChangedBy">
/// Who granted it.
/// </param>
/// <param name="ChangedAt">
/// When the grant was given.
/// </param>
/// <param name="Name">
/// The person's name, <see langword="null"/> where none is known.
/// </param>
/// <param name="ChangedByName">
/// The name of who made the change, <see langword="null"/> where none is known.
/// </param>
public sealed record AccessGrant(
    UserIdentity Person, string Name, IReadOnlySet<string> Profiles, UserIdentity ChangedBy, DateTimeOffset ChangedAt, string? ChangedByName = null);
