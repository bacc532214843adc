// Stands in for the host's granted-access tables (IGrantedAccessStore), in memory.
// Used by the example and the tests.
using Misadex.Application.GrantedAccess;

namespace Misadex.Application.Stubs;

/// <summary>The grants, by person, and the settings, none until saved.</summary>
public sealed class InMemoryGrantedAccessStore() : InMemoryByPerson<AccessGrant>(grant => grant.Person), IGrantedAccessStore
{
    private GrantedAccessSettings? settings;

    public Task<GrantedAccessSettings> ReadSettingsAsync(CancellationToken ct = default) =>
        Task.FromResult(settings!);

    public Task SaveSettingsAsync(GrantedAccessSettings settings, CancellationToken ct = default)
    {
        this.settings = settings;
        return Task.CompletedTask;
    }
}
