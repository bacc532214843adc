using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.GrantAccess;

/// <summary>
/// The user to grant and the profile to give them.
/// </summary>
/// <param name="Person">The user granted access.</param>
/// <param name="Name">The person's name, when the host keeps one.</param>
/// <param name="Profile">The profile given.</param>
public sealed record GrantAccessInput(UserIdentity Person, string? Name, string Profile);
