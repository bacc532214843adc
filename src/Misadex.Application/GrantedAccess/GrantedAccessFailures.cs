/*
 * Gathers the codes that granted-access operations can fail with, and the kind names for what they
 * act on.
 */
namespace Misadex.Application.GrantedAccess;

public static class GrantedAccessFailures
{
    public const string PersonRequired = "GrantedAccess.PersonRequired";
    public const string ProfileRequired = "GrantedAccess.ProfileRequired";
    public const string UnknownProfile = "GrantedAccess.UnknownProfile";
    public const string NotHeld = "GrantedAccess.NotHeld";
    public const string OwnAdministration = "GrantedAccess.OwnAdministration";
    /// <summary>
    /// This shares its name with PeopleFailures.LastAdministrator, but the "GrantedAccess." prefix
    /// keeps the two codes distinct.
    /// </summary>
    public const string LastAdministrator = "GrantedAccess.LastAdministrator";
    public const string SuperByAdministratorOnly = "GrantedAccess.SuperByAdministratorOnly";
    public const string UserKindNotAdmitted = "GrantedAccess.UserKindNotAdmitted";
    public const string NothingToChange = "GrantedAccess.NothingToChange";
}

/// <summary>
/// These kind names are internal, so only this assembly sees them, unlike the public failure codes
/// above.
/// </summary>
internal static class GrantedAccessSubject
{
    internal const string Kind = "GrantedAccess";
    internal const string SettingsKind = "GrantedAccessSettings";
    internal const string PeopleKind = "GrantablePeople";
}
