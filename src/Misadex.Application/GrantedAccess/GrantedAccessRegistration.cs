using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// What Granted Access is CONFIGURED to recognise: its profiles and the Permission its
/// settings are gated on. Supplied by the APPLICATION (which composes the tool) through DI,
/// so this class stays NEUTRAL of any one application.
/// </summary>
/// <param name="Profiles">The full set of declared profiles, superuser included.</param>
/// <param name="MayChangeSettings">
/// The Permission one must hold to change the rules that give access.
/// </param>
/// <param name="NotPermittedCode">
/// The stable code a denied request carries.
/// </param>
public sealed record GrantedAccessRegistration(
    DeclaredAccessProfiles Profiles, Permission MayChangeSettings, string NotPermittedCode)
{
    /// <summary>The Permission to grant anywhere, as the declared profiles name it.</summary>
    public Permission MayGrantAnywhere => Profiles.MayGrantAnywhere;

    /// <summary>True when the user would hold the right to give at least one profile.</summary>
    /// <param name="user">The current user.</param>
    /// <returns>True when the user can grant.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="user"/> is <see langword="null"/>.</exception>
    public bool MayGrantSomewhere(ICurrentUser user)
    {
        // Checked here so a null user never reaches the rights calculation.
        ArgumentNullException.ThrowIfNull(user);
        // A new GrantingRights is built on every call, so nothing is kept between calls and the
        // answer follows the user's current rights.
        return new GrantingRights(this, user).Any;
    }
}
