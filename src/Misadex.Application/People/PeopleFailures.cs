/*
 * Gathers the codes that people operations can fail with, and the kind names for what they act on.
 */
namespace Misadex.Application.People;

public static class PeopleFailures
{
    public const string OwnDeactivation = "People.OwnDeactivation";
    public const string LastAdministrator = "People.LastAdministrator";
    public const string AlreadyDeactivated = "People.AlreadyDeactivated";
    public const string NotDeactivated = "People.NotDeactivated";
    public const string NotKnown = "People.NotKnown";
    public const string UnknownPreference = "People.UnknownPreference";
}

/// <summary>
/// These kind names are internal, so only this assembly sees them, while the failure codes above
/// are public.
/// </summary>
internal static class PeopleSubject
{
    internal const string PeopleKind = "People";
    internal const string PersonKind = "Person";
    internal const string DeactivationKind = "Deactivation";
    internal const string PreferencesKind = "Preferences";
}
