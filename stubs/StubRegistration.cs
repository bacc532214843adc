// Registers the in-memory stand-ins for the host's stores and signed-in user, as a host registers its own.
// Used by the example and the tests.
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.People;
using Misadex.Application.TrashCan;

namespace Misadex.Application.Stubs;

public static class StubRegistration
{
    /// <summary>Each stand-in once, under every port it answers for; the trash can's built only where it is used,
    /// so a host without the trash can composes without it.</summary>
    public static IServiceCollection AddMisadexStubs(this IServiceCollection services)
    {
        services.AddSingleton<SignedInPrincipal>();
        services.AddSingleton<ICurrentPrincipal>(provider => provider.GetRequiredService<SignedInPrincipal>());
        services.AddSingleton<InMemoryAuditStore>();
        services.AddSingleton<IAuditStore>(provider => provider.GetRequiredService<InMemoryAuditStore>());
        services.AddSingleton<IAuditReader>(provider => provider.GetRequiredService<InMemoryAuditStore>());
        services.AddSingleton<IAuditRetention>(provider => provider.GetRequiredService<InMemoryAuditStore>());
        services.AddSingleton<IAuditDetailsStore, InMemoryAuditDetailsStore>();
        services.AddSingleton<IGrantedAccessStore, InMemoryGrantedAccessStore>();
        services.AddSingleton<IDeactivationStore, InMemoryDeactivationStore>();
        services.AddSingleton<ISignInRegister, InMemorySignInRegister>();
        services.AddSingleton<IPersonPreferencesStore, InMemoryPersonPreferencesStore>();
        services.AddSingleton(provider => new InMemoryTrashCanStore(provider.GetRequiredService<TrashCanRegistration>()));
        services.AddSingleton<ITrashCanStore>(provider => provider.GetRequiredService<InMemoryTrashCanStore>());
        services.AddSingleton<ITrashCanRetention>(provider => provider.GetRequiredService<InMemoryTrashCanStore>());
        return services;
    }
}
