/*
 * Gathers a known person with their sightings, deactivation, profiles, areas and permission flags
 * into one immutable record.
 */
namespace Misadex.Application.People.ReadPerson;

using Misadex.Application.Security;

/// <summary>
/// Only the last three parameters have defaults, so callers that do not deal with preferences may
/// leave them out.
/// </summary>
public sealed record PersonOutput(
    KnownPerson Person,
    DateTimeOffset? FirstSeen,
    DateTimeOffset? LastSeen,
    Deactivation? Deactivation,
    IReadOnlyList<AccessProfile> Profiles,
    IReadOnlyList<string> UnknownProfiles,
    IReadOnlyList<AccessArea> Areas,
    IReadOnlyList<AccessProfile> Grantable,
    bool ShowsAccess,
    bool IsAdministrator,
    bool KeepsDeactivations,
    bool KnowsSeen,
    bool MayDeactivate,
    bool IsReader,
    bool KeepsPreferences = false,
    PersonPreferences? Preferences = null,
    bool MayChangePreferences = false);
