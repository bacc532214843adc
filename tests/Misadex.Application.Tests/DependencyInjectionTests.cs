/*
 * Checks that the whole service composition starts up and that wrongly configured registrations
 * fail while the collection is still being filled. The first test resolves every use case from one
 * scope of a Composed host, whose provider is built with ValidateOnBuild and ValidateScopes. The
 * other tests call the registration extensions on bare collections and expect an exception before
 * any provider exists. So a wrong profile set, a wrong bootstrap rule or a half-configured trash
 * can is caught at startup, not at first use.
 */
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Audit.AuditDetails;
using Misadex.Application.Audit.ReadAuditTrail;
using Misadex.Application.Example;
using Misadex.Application.GrantedAccess;
using Misadex.Application.GrantedAccess.ChangeAccess;
using Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;
using Misadex.Application.GrantedAccess.GrantAccess;
using Misadex.Application.GrantedAccess.ListGrantablePeople;
using Misadex.Application.GrantedAccess.ListGrantedAccess;
using Misadex.Application.GrantedAccess.ReadGrantedAccessSettings;
using Misadex.Application.GrantedAccess.RevokeAccess;
using Misadex.Application.People.ActivatePerson;
using Misadex.Application.People.ChangePreferences;
using Misadex.Application.People.DeactivatePerson;
using Misadex.Application.People.ListPeople;
using Misadex.Application.People.ReadPerson;
using Misadex.Application.Security;
using Misadex.Application.TrashCan;
using Misadex.Application.TrashCan.ListTrashCan;
using Misadex.Application.TrashCan.PurgeFromTrashCan;
using Misadex.Application.TrashCan.ReadTrashCanEntry;
using Misadex.Application.TrashCan.RestoreFromTrashCan;

namespace Misadex.Application.Tests;

public sealed class DependencyInjectionTests
{
    [Fact]
    public async Task The_whole_composition_builds_validated_and_gives_every_use_case()
    {
        // Building the provider already runs ValidateOnBuild, so a service with an unresolvable
        // dependency throws in this constructor, before any resolve below.
        var host = new Composed();

        // The use cases are resolved from a scope because ValidateScopes makes resolving any
        // scoped service from the root provider throw.
        await using var scope = host.Provider.CreateAsyncScope();
        foreach (var useCase in new[]
        {
            typeof(ReadAuditTrail), typeof(ReadAuditDetails), typeof(EraseAuditDetails), typeof(ICurrentUser), typeof(ListGrantedAccess),
            typeof(ListGrantablePeople), typeof(GrantAccess), typeof(RevokeAccess), typeof(ChangeAccess), typeof(ReadGrantedAccessSettings),
            typeof(ChangeGrantedAccessSettings), typeof(ListPeople), typeof(ReadPerson), typeof(ChangePreferences), typeof(DeactivatePerson),
            typeof(ActivatePerson), typeof(ITrashCan), typeof(ListTrashCan), typeof(ReadTrashCanEntry), typeof(RestoreFromTrashCan),
            typeof(PurgeFromTrashCan),
        })
        {
            // GetRequiredService throws for an unregistered type, so the real check is that every
            // resolve in the list succeeds. NotNull only makes that explicit.
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(useCase));
        }
        // Being resolvable is not enough: in this composition ICurrentUser must come out as
        // GrantedAccessUser.
        Assert.IsType<GrantedAccessUser>(scope.ServiceProvider.GetRequiredService<ICurrentUser>());
    }

    [Fact]
    public void Profiles_none_of_which_carries_the_settings_permission_are_refused_at_startup()
    {
        // The settings permission passed is a fresh one that no declared profile carries, so the
        // registration itself throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new ServiceCollection()
            .AddMisadexGrantedAccess(ExampleHost.Profiles, new Permission("Nobody's"), ExampleHost.NotPermitted));
    }

    [Fact]
    public void A_bootstrap_rule_naming_an_undeclared_profile_or_coming_first_is_refused_at_startup()
    {
        var services = new ServiceCollection();

        // Order matters. Adding the granted-access user before AddMisadexGrantedAccess has run
        // throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => services.AddMisadexGrantedAccessUser());
        services.AddMisadexGrantedAccess(ExampleHost.Profiles, ExampleHost.ChangeAccessSettings, ExampleHost.NotPermitted);
        // With the profiles registered, a bootstrap rule naming Auditor throws ArgumentException.
        // The grant tests refuse the same name as an unknown profile.
        Assert.Throws<ArgumentException>(() => services.AddMisadexGrantedAccessUser(
            user => user.Bootstrap.Add(BootstrapRule.Claim("Auditor", ExampleHost.RoleClaim, "auditors"))));
    }

    [Fact]
    public void A_trash_can_without_its_rights_or_its_kinds_is_refused_at_startup()
    {
        // Kinds without Rights are refused.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddMisadexTrashCan(trash => trash.Kind<Screen>("Screen")));
        // Rights without any Kind are refused too, so a trash can needs both.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddMisadexTrashCan(
            trash => trash.Rights(ExampleHost.BrowseTrash, ExampleHost.PurgeTrash, ExampleHost.NotPermitted)));
    }
}
