// Stands in for the host's deactivation table (IDeactivationStore), in memory.
// Used by the example and the tests.
using Misadex.Application.People;

namespace Misadex.Application.Stubs;

/// <summary>The deactivations in force, by person; none for a person who is active.</summary>
public sealed class InMemoryDeactivationStore()
    : InMemoryByPerson<Deactivation>(deactivation => deactivation.Person), IDeactivationStore;
