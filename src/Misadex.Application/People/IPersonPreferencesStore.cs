using Misadex.Application.Security;

namespace Misadex.Application.People;

/// <summary>The program's own day-to-day settings a person has chosen.</summary>
public interface IPersonPreferencesStore
{
    /// <summary>What is in force for <paramref name="person"/>: what they chose, or the defaults
    /// when nothing has been chosen.</summary>
    Task<PersonPreferences> ReadAsync(UserIdentity person, CancellationToken ct = default);

    /// <summary>Puts <paramref name="preferences"/> in force: whole, and from then on.</summary>
    Task SaveAsync(PersonPreferences preferences, CancellationToken ct = default);
}
