namespace Misadex.Application.Security;

/// <summary>Who is acting: the user, and what they may do.</summary>
public interface ICurrentUser
{
    /// <summary>The person the situation is about: the record's user, not necessarily who is acting
    /// on it.</summary>
    UserIdentity EffectiveIdentity { get; }

    /// <summary>
    /// The login of the account the situation is about.
    /// </summary>
    string EffectiveName { get; }

    /// <summary>
    /// The person at the keyboard: the <b>acting</b> account.
    /// </summary>
    UserIdentity ActingIdentity { get; }

    /// <summary>
    /// The acting account's login name.
    /// </summary>
    string ActingName { get; }

    /// <summary>Whether the user holds the permission, including through any role.</summary>
    bool HasPermission(Permission permission);
}
