// Stands in for the host's preferences table (IPersonPreferencesStore), in memory.
// Used by the example and the tests.
using Misadex.Application.People;

namespace Misadex.Application.Stubs;

/// <summary>What each person chose, whole; none where nothing was chosen.</summary>
public sealed class InMemoryPersonPreferencesStore()
    : InMemoryByPerson<PersonPreferences>(preferences => preferences.Person), IPersonPreferencesStore;
