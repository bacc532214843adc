/*
 * Exercises granted access end to end: who holds which permission, and the use cases that list,
 * grant, revoke and change profiles and that read or change the settings. Each test builds its own
 * Composed host. It writes facts older than the test straight into the stores through Granted,
 * Deactivated or store calls, then signs someone in. It then runs a use case through the helpers,
 * each in a fresh scope, and reads the result, the stores and the audit trail afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Example;
using Misadex.Application.GrantedAccess;
using Misadex.Application.GrantedAccess.ChangeAccess;
using Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;
using Misadex.Application.GrantedAccess.GrantAccess;
using Misadex.Application.GrantedAccess.ListGrantablePeople;
using Misadex.Application.GrantedAccess.ListGrantedAccess;
using Misadex.Application.GrantedAccess.ReadGrantedAccessSettings;
using Misadex.Application.GrantedAccess.RevokeAccess;
using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.Tests;

public sealed class GrantedAccessTests
{
    /// <summary>
    /// Identities shared by the tests. Composed.Granted takes the plain strings "bob" and "carol"
    /// for the same people.
    /// </summary>
    private static readonly UserIdentity Bob = new("bob");
    private static readonly UserIdentity Carol = new("carol");

    /// <summary>
    /// Each helper runs one use case in its own scope through Composed.Run, acting as whoever is
    /// signed in at that moment.
    /// </summary>
    private static Task<Result<AccessGrant>> Grant(Composed host, UserIdentity person, string profile) =>
        host.Run<GrantAccess, Result<AccessGrant>>(use => use.ExecuteAsync(new GrantAccessInput(person, null, profile)));

    private static Task<Result> Revoke(Composed host, UserIdentity person, string profile) =>
        host.Run<RevokeAccess, Result>(use => use.ExecuteAsync(new RevokeAccessInput(person, profile)));

    private static Task<Result> Change(Composed host, UserIdentity person, string[] grant, string[] revoke) =>
        host.Run<ChangeAccess, Result>(use => use.ExecuteAsync(new ChangeAccessInput(person, null, grant, revoke)));

    /// <summary>
    /// Writes a deactivation straight to the store, made by "before" at the current clock time, so
    /// DeactivatePerson and its checks are skipped.
    /// </summary>
    private static Task Deactivated(Composed host, UserIdentity person) => host.Get<IDeactivationStore>().SaveAsync(
        new Deactivation(person, person.Value, new UserIdentity("before"), host.Clock.GetUtcNow()));

    [Fact]
    public async Task The_current_user_holds_what_the_bootstrap_rules_the_grants_and_the_sign_in_give()
    {
        var host = new Composed();
        // The grant is saved before anyone's access is read, as Granted requires.
        await host.Granted("bob", "ScreenEditor");

        // alice has no grant. The example's bootstrap rule alone makes her an administrator, which
        // gives GrantAnywhere but not EditScreens.
        host.AsAdministrator("alice");
        Assert.True(await host.Holds(ExampleHost.GrantAnywhere));
        Assert.False(await host.Holds(ExampleHost.EditScreens));
        // bob has no permission claims, so EditScreens can only come from his ScreenEditor grant.
        // That profile does not give GrantScreens.
        host.As("bob");
        Assert.True(await host.Holds(ExampleHost.EditScreens));
        Assert.False(await host.Holds(ExampleHost.GrantScreens));
        // carol has no grant. ReadTrail comes from the permission claim that ClaimedPermissions
        // reads on the sign-in.
        host.As("carol", ExampleHost.ReadTrail);
        Assert.True(await host.Holds(ExampleHost.ReadTrail));
    }

    [Fact]
    public async Task A_deactivated_person_holds_nothing_and_nobody_signed_in_holds_nothing()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreenEditor");
        await Deactivated(host, Bob);

        // bob has both a grant and a ReadTrail claim, but deactivation takes away both sources,
        // and his profile set reads empty.
        host.As("bob", ExampleHost.ReadTrail);
        Assert.False(await host.Holds(ExampleHost.EditScreens));
        Assert.False(await host.Holds(ExampleHost.ReadTrail));
        Assert.Empty(await host.Run<GrantedAccessUser, IReadOnlySet<string>>(user => Task.FromResult(user.Profiles)));
        // An empty principal means nobody is signed in: nothing is held, and asking for
        // EffectiveIdentity throws InvalidOperationException.
        host.SignIn(new());
        Assert.False(await host.Holds(ExampleHost.ReadTrail));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Run<ICurrentUser, UserIdentity>(user => Task.FromResult(user.EffectiveIdentity)));
    }

    [Fact]
    public async Task Granted_access_is_listed_by_name_with_the_profiles_on_record_the_code_no_longer_declares()
    {
        var host = new Composed();
        // Retired is not a declared profile. It stays on the record and is reported apart as
        // unknown, not dropped.
        await host.Granted("carol", "ScreenEditor", "Retired");
        await host.Granted("bob", "ScreenEditor");
        host.AsAdministrator("alice");

        var listed = await host.Run<ListGrantedAccess, Result<ListGrantedAccessOutput>>(use => use.ExecuteAsync());

        // The grants were saved carol first, bob second, yet bob is listed first: the list is
        // ordered by name. Granted stores the identity as the name.
        Assert.Equal(["bob", "carol"], listed.Value!.People.Select(entry => entry.Name));
        // People[1] is carol: Retired is among her unknown profiles, and only ScreenEditor among
        // the declared ones.
        Assert.Equal(["Retired"], listed.Value.People[1].UnknownProfiles);
        Assert.Equal("ScreenEditor", Assert.Single(listed.Value.People[1].Profiles).Name);
        Assert.True(listed.Value.IsAdministrator);
    }

    [Fact]
    public async Task Granted_access_is_refused_to_whoever_may_grant_nothing()
    {
        // bob has neither a grant nor claims, so he may grant nothing, and even the listing is
        // refused as Unauthorized.
        var host = new Composed().As("bob");

        var listed = await host.Run<ListGrantedAccess, Result<ListGrantedAccessOutput>>(use => use.ExecuteAsync());

        Assert.Equal(ResultErrorKind.Unauthorized, listed.Error!.Kind);
    }

    [Fact]
    public async Task The_grantable_people_are_those_signed_in_and_not_deactivated()
    {
        var host = new Composed();
        var recorder = host.Get<SignInRecorder>();
        foreach (var person in new[] { "alice", "bob", "carol" })
        {
            // The recorded names are upper-cased identities, so the asserted names show that the
            // register's names are used.
            await recorder.SignedInAsync(ExampleHost.Person(person, person.ToUpperInvariant()));
        }
        await Deactivated(host, Carol);
        host.AsAdministrator("alice");

        var people = await host.Run<ListGrantablePeople, Result<IReadOnlyList<KnownPerson>>>(use => use.ExecuteAsync());

        // carol signed in but is deactivated, so only alice and bob can be granted to, and they
        // come in name order.
        Assert.Equal(["ALICE", "BOB"], people.Value!.Select(person => person.Name));
    }

    [Fact]
    public async Task A_grant_is_kept_recorded_and_held_at_once()
    {
        var host = new Composed().AsAdministrator("alice");
        // As returns the host, so the check chains. bob must hold nothing before the grant, or the
        // last assertion would prove nothing.
        Assert.False(await host.As("bob").Holds(ExampleHost.EditScreens));

        // alice signs in again, because the check above left bob signed in.
        var granted = await Grant(host.AsAdministrator("alice"), Bob, "ScreenEditor");

        Assert.Equal(["ScreenEditor"], granted.Value!.Profiles);
        // The stored grant names the signed-in granter as ChangedBy.
        Assert.Equal("alice", (await host.Get<IGrantedAccessStore>().ReadAsync(Bob)).ChangedBy.Value);
        // The newest audit record carries the operation and the identifier of the person who
        // received the grant.
        Assert.Equal(("GrantAccess", "bob"), (host.Trail[^1].Operation, host.Trail[^1].Subject.Identifier));
        Assert.True(await host.As("bob").Holds(ExampleHost.EditScreens));
    }

    [Fact]
    public async Task Revoking_removes_one_profile_and_the_last_one_the_grant()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreenEditor", "ScreensSuper");
        host.AsAdministrator("alice");

        // Removing ScreenEditor leaves ScreensSuper. Removing the last profile deletes the whole
        // grant, so the store then reads null.
        Assert.True((await Revoke(host, Bob, "ScreenEditor")).IsSuccess);
        Assert.Equal(["ScreensSuper"], (await host.Get<IGrantedAccessStore>().ReadAsync(Bob)).Profiles);
        Assert.True((await Revoke(host, Bob, "ScreensSuper")).IsSuccess);
        Assert.Null(await host.Get<IGrantedAccessStore>().ReadAsync(Bob));
        // Revoking a profile that is no longer held fails with NotHeld; it does not quietly
        // succeed.
        Assert.Equal(GrantedAccessFailures.NotHeld, (await Revoke(host, Bob, "ScreensSuper")).Error!.Code);
    }

    [Fact]
    public async Task A_change_grants_and_revokes_in_one()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreenEditor");
        host.AsAdministrator("alice");

        // One call grants ScreensSuper and revokes ScreenEditor, leaving only the new profile
        // stored.
        var changed = await Change(host, Bob, ["ScreensSuper"], ["ScreenEditor"]);

        Assert.True(changed.IsSuccess);
        Assert.Equal(["ScreensSuper"], (await host.Get<IGrantedAccessStore>().ReadAsync(Bob)).Profiles);
    }

    [Fact]
    public async Task A_change_naming_nothing_or_a_profile_both_ways_is_refused()
    {
        var host = new Composed().AsAdministrator("alice");

        // A change naming no profile, and one naming the same profile to both grant and revoke,
        // are each refused with NothingToChange.
        Assert.Equal(GrantedAccessFailures.NothingToChange, (await Change(host, Bob, [], [])).Error!.Code);
        Assert.Equal(GrantedAccessFailures.NothingToChange, (await Change(host, Bob, ["ScreenEditor"], ["ScreenEditor"])).Error!.Code);
    }

    [Fact]
    public async Task The_settings_are_read_as_the_default_then_as_changed()
    {
        // alice holds only the settings permission, by claim, and that is enough to both read and
        // change the settings.
        var host = new Composed().As("alice", ExampleHost.ChangeAccessSettings);

        var before = await host.Run<ReadGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync());
        await host.Run<ChangeGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync(new ChangeGrantedAccessSettingsInput(true)));
        var after = await host.Run<ReadGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync());

        // With nothing stored, the default has SupersMayGrantSuper off. After the change it is on,
        // with alice recorded as ChangedBy.
        Assert.False(before.Value!.SupersMayGrantSuper);
        Assert.True(after.Value!.SupersMayGrantSuper);
        Assert.Equal("alice", after.Value.ChangedBy?.Value);
    }

    [Fact]
    public async Task The_settings_are_refused_without_the_permission()
    {
        var host = new Composed().As("bob");

        var changed = await host.Run<ChangeGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync(new ChangeGrantedAccessSettingsInput(true)));

        // bob lacks the settings permission: the change is refused and nothing reaches the
        // settings store.
        Assert.Equal(ResultErrorKind.Unauthorized, changed.Error!.Kind);
        Assert.Null(await host.Get<IGrantedAccessStore>().ReadSettingsAsync());
    }

    [Fact]
    public async Task An_unknown_profile_is_refused_with_its_name()
    {
        var host = new Composed().AsAdministrator("alice");

        // Auditor is not declared. The error is a validation failure whose "profile" argument
        // carries the name, which FailureTextTests uses to fill the catalogue's words.
        var granted = await Grant(host, Bob, "Auditor");

        Assert.Equal((ResultErrorKind.Validation, GrantedAccessFailures.UnknownProfile), (granted.Error!.Kind, granted.Error.Code));
        Assert.Equal("Auditor", granted.Error.Arguments!["profile"]);
    }

    [Fact]
    public async Task A_super_grants_within_the_area_only_and_its_super_only_where_the_setting_allows()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreensSuper");
        host.As("bob");

        // bob, holding ScreensSuper, may not hand out Administrator, which lies outside his area.
        Assert.Equal(ResultErrorKind.Unauthorized, (await Grant(host, Carol, "Administrator")).Error!.Kind);
        // With the default setting off, bob's own super profile is refused with
        // SuperByAdministratorOnly.
        Assert.Equal(GrantedAccessFailures.SuperByAdministratorOnly, (await Grant(host, Carol, "ScreensSuper")).Error!.Code);
        // An ordinary profile within his area goes through.
        Assert.True((await Grant(host, Carol, "ScreenEditor")).IsSuccess);
        // Turning SupersMayGrantSuper on directly in the store lets the same super grant succeed.
        await host.Get<IGrantedAccessStore>().SaveSettingsAsync(new GrantedAccessSettings(true));
        Assert.True((await Grant(host, Carol, "ScreensSuper")).IsSuccess);
    }

    [Fact]
    public async Task A_profile_naming_user_kinds_goes_only_to_those_kinds_and_needs_someone_to_say_them()
    {
        var staff = new Permission("Staff");
        // A profile set where ScreenEditor may go only to people whose kinds include staff.
        var kinded = new DeclaredAccessProfiles(
            new AccessProfile("Administrator", ExampleHost.GrantAnywhere),
            new AccessArea("Screens", new AccessProfile("ScreensSuper", ExampleHost.GrantScreens, ExampleHost.ChangeAccessSettings),
                ExampleHost.GrantScreens, new AccessProfile("ScreenEditor", ExampleHost.EditScreens) { UserKinds = new HashSet<Permission> { staff } }));
        // unsaid registers nothing to say a person's kinds. said adds StaffKinds, which names only
        // bob as staff.
        var unsaid = new Composed(services => services.AddMisadexGrantedAccess(kinded, ExampleHost.ChangeAccessSettings, ExampleHost.NotPermitted));
        var said = new Composed(services => services
            .AddMisadexGrantedAccess(kinded, ExampleHost.ChangeAccessSettings, ExampleHost.NotPermitted)
            .AddSingleton<IGrantedAccessUserKinds>(new StaffKinds(Bob, staff)));

        // With nobody to say a person's kinds, granting a kinded profile throws instead of
        // returning a failure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Grant(unsaid.AsAdministrator("alice"), Bob, "ScreenEditor"));
        Assert.True((await Grant(said.AsAdministrator("alice"), Bob, "ScreenEditor")).IsSuccess);
        // said is still signed in as alice from the line above. carol's kinds are empty, so she is
        // refused with UserKindNotAdmitted.
        Assert.Equal(GrantedAccessFailures.UserKindNotAdmitted, (await Grant(said, Carol, "ScreenEditor")).Error!.Code);
    }

    [Fact]
    public async Task An_administrator_keeps_their_own_administration_and_the_last_active_one_theirs()
    {
        var host = new Composed();
        await host.Granted("alice", "Administrator");
        await host.Granted("bob", "Administrator");
        await host.Granted("carol", "Administrator");
        // Three people are administrators, but carol is deactivated, so only alice and bob are
        // active.
        await Deactivated(host, Carol);
        host.AsAdministrator("alice");

        // alice may not revoke her own Administrator profile.
        Assert.Equal(GrantedAccessFailures.OwnAdministration, (await Revoke(host, new UserIdentity("alice"), "Administrator")).Error!.Code);
        // With alice's grant removed straight from the store, bob is the only active
        // administrator. carol's grant doesn't count, so revoking bob fails with
        // LastAdministrator.
        await host.Get<IGrantedAccessStore>().RemoveAsync(new UserIdentity("alice"));
        Assert.Equal(GrantedAccessFailures.LastAdministrator, (await Revoke(host, Bob, "Administrator")).Error!.Code);
    }

    /// <summary>
    /// Reports kind for member alone, compared with ==, and an empty set for everyone else.
    /// </summary>
    private sealed class StaffKinds(UserIdentity member, Permission kind) : IGrantedAccessUserKinds
    {
        public Task<IReadOnlySet<Permission>> KindsOfAsync(UserIdentity person, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlySet<Permission>>(person == member ? new HashSet<Permission> { kind } : new HashSet<Permission>());
    }
}
