/*
 * Exercises the people side of the library: the sign-in register of who has signed in and when
 * they were last seen, listing and reading people, preferences, and deactivation and activation.
 * Most tests start from SignedIn, which records sign-ins through SignInRecorder at the clock's
 * starting time under upper-cased names. They then switch to whoever runs the use case, which runs
 * in its own scope. The first test builds a smaller provider of its own, on the system clock, to
 * check the register's default settings.
 */
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Example;
using Misadex.Application.People;
using Misadex.Application.People.ActivatePerson;
using Misadex.Application.People.ChangePreferences;
using Misadex.Application.People.DeactivatePerson;
using Misadex.Application.People.ListPeople;
using Misadex.Application.People.ReadPerson;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.Application.Stubs;

namespace Misadex.Application.Tests;

public sealed class PeopleTests
{
    private static readonly UserIdentity Bob = new("bob");

    private static async Task<Composed> SignedIn(params string[] people)
    {
        var host = new Composed();
        foreach (var person in people)
        {
            await host.Get<SignInRecorder>().SignedInAsync(ExampleHost.Person(person, person.ToUpperInvariant()));
        }
        return host;
    }

    private static Task<Result<PersonOutput>> Read(Composed host, UserIdentity person) =>
        host.Run<ReadPerson, Result<PersonOutput>>(use => use.ExecuteAsync(person));

    private static Task<Result<PersonPreferences>> Choose(Composed host, ChangePreferencesInput input) =>
        host.Run<ChangePreferences, Result<PersonPreferences>>(use => use.ExecuteAsync(input));

    /// <summary>
    /// The deactivation's name is taken as the identity's own value.
    /// </summary>
    private static Task<Result<Deactivation>> Deactivate(Composed host, UserIdentity person) =>
        host.Run<DeactivatePerson, Result<Deactivation>>(use => use.ExecuteAsync(new DeactivatePersonInput(person, person.Value)));

    private static Task<Result> Activate(Composed host, UserIdentity person) =>
        host.Run<ActivatePerson, Result>(use => use.ExecuteAsync(new ActivatePersonInput(person)));

    [Fact]
    public async Task A_sign_in_is_recorded_on_the_default_settings_and_the_register_answers_who_is_known()
    {
        // No example host here: only logging, the stubs and the register with its defaults, on the
        // real clock.
        var services = new ServiceCollection().AddLogging().AddSingleton(TimeProvider.System).AddMisadexStubs().AddMisadexSignInRegister();
        await using var provider = services.BuildServiceProvider();
        // The identity comes from the Entra object id claim named in the settings. The "name"
        // claim ends up in UserName while Name stays null, as the tuple below checks.
        var signedIn = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(SignInRegisterSettings.EntraObjectIdClaim, "bob"), new Claim("name", "Bob Builder")], "test"));

        await provider.GetRequiredService<SignInRecorder>().SignedInAsync(signedIn);

        var registered = Assert.Single(await provider.GetRequiredService<ISignInRegister>().ListAsync());
        Assert.Equal((Bob, null, "Bob Builder"), (registered.Identity, registered.Name, registered.UserName));
        // IKnownPeople still reports Bob Builder as the name, although the register's Name is
        // null.
        Assert.Equal("Bob Builder", (await provider.GetRequiredService<IKnownPeople>().FindAsync(Bob))!.Name);
    }

    [Fact]
    public async Task A_sighting_is_written_again_only_once_the_interval_has_passed()
    {
        var host = await SignedIn("bob");
        var recorder = host.Get<SignInRecorder>();
        var first = host.Clock.GetUtcNow();

        // At 59 minutes the sighting is not written, and LastSeen keeps the sign-in time.
        host.Clock.Advance(TimeSpan.FromMinutes(59));
        await recorder.SeenAsync(ExampleHost.Person("bob", "BOB"));
        Assert.Equal(first, (await host.Get<ISignInRegister>().ReadAsync(Bob)).LastSeen);
        // One more minute makes exactly an hour, and the sighting is written with the new time, so
        // reaching the interval is enough.
        host.Clock.Advance(TimeSpan.FromMinutes(1));
        await recorder.SeenAsync(ExampleHost.Person("bob", "BOB"));
        Assert.Equal(first.AddHours(1), (await host.Get<ISignInRegister>().ReadAsync(Bob)).LastSeen);
    }

    [Fact]
    public async Task People_are_listed_by_name_with_when_they_were_last_seen()
    {
        // carol signs in before bob, so listing bob first shows that the order is by name.
        var host = await SignedIn("carol", "bob");
        host.As("viewer", ExampleHost.ListPeople);

        var listed = await host.Run<ListPeople, Result<ListPeopleOutput>>(use => use.ExecuteAsync());

        Assert.Equal(["BOB", "CAROL"], listed.Value!.People.Select(person => person.Person.Name));
        // LastSeen is the sign-in time, since the clock has not moved.
        Assert.Equal(host.Clock.GetUtcNow(), listed.Value.People[0].LastSeen);
        // The viewer holds only ListPeople. The output reports access as not shown, while
        // last-seen times and deactivations are known.
        Assert.Equal((false, true, true), (listed.Value.ShowsAccess, listed.Value.KnowsLastSeen, listed.Value.KeepsDeactivations));
    }

    [Fact]
    public async Task People_are_neither_listed_nor_read_without_the_permission()
    {
        // nobody holds no permission, so both the list and the read are refused.
        var host = (await SignedIn("bob")).As("nobody");

        var listed = await host.Run<ListPeople, Result<ListPeopleOutput>>(use => use.ExecuteAsync());
        var read = await Read(host, Bob);

        Assert.Equal(ResultErrorKind.Unauthorized, listed.Error!.Kind);
        Assert.Equal(ResultErrorKind.Unauthorized, read.Error!.Kind);
    }

    [Fact]
    public async Task A_person_is_read_with_when_they_were_seen_and_what_they_hold()
    {
        var host = await SignedIn("bob");
        // A grant saved after bob's sign-in is fine, because nobody's access has been read yet.
        await host.Granted("bob", "ScreenEditor");
        host.AsAdministrator("alice");

        var read = await Read(host, Bob);

        // FirstSeen is the recorded sign-in time.
        Assert.Equal(("BOB", host.Clock.GetUtcNow()), (read.Value!.Person.Name, read.Value.FirstSeen));
        Assert.Equal("ScreenEditor", Assert.Single(read.Value.Profiles).Name);
        // In this composition an administrator sees three grantable profiles.
        Assert.Equal(3, read.Value.Grantable.Count);
        // Reading a person is audited as ReadPerson on a subject of kind Person.
        Assert.Equal(("ReadPerson", "Person"), (host.Trail[^1].Operation, host.Trail[^1].Subject.Kind));
        // bob, reading himself with only ListPeople, may change his own preferences.
        Assert.True((await Read(host.As("bob", ExampleHost.ListPeople), Bob)).Value!.MayChangePreferences);
    }

    [Fact]
    public async Task An_unknown_person_is_not_found_but_one_known_from_a_grant_or_a_deactivation_is()
    {
        var host = new Composed();
        await host.Granted("granted", "ScreenEditor");
        await host.Get<IDeactivationStore>().SaveAsync(new Deactivation(new UserIdentity("gone"), "Gone Away", new UserIdentity("before"), host.Clock.GetUtcNow()));
        host.AsAdministrator("alice");

        // stranger appears in no store, so the read fails with NotKnown.
        Assert.Equal(PeopleFailures.NotKnown, (await Read(host, new UserIdentity("stranger"))).Error!.Code);
        // granted has never signed in. The person is known from the grant alone, named by the name
        // the grant stored.
        Assert.Equal("granted", (await Read(host, new UserIdentity("granted"))).Value!.Person.Name);
        // gone is known only from the deactivation, under the name recorded there.
        Assert.Equal("Gone Away", (await Read(host, new UserIdentity("gone"))).Value!.Person.Name);
    }

    [Fact]
    public async Task A_person_changes_their_preferences_and_an_untouched_one_stands()
    {
        var host = new Composed().As("bob");

        await Choose(host, new ChangePreferencesInput(Bob, "nb", "dark"));
        // Only ColourMode is given, so the Language set by the first call stands.
        var changed = await Choose(host, new ChangePreferencesInput(Bob, ColourMode: "light"));

        Assert.Equal(("nb", "light"), (changed.Value!.Language, changed.Value.ColourMode));
        // What the call returns equals what the store now holds.
        Assert.Equal(changed.Value, await host.Get<IPersonPreferencesStore>().ReadAsync(Bob));
    }

    [Fact]
    public async Task A_whole_settling_clears_what_it_leaves_out()
    {
        var host = new Composed().As("bob");
        await Choose(host, new ChangePreferencesInput(Bob, "nb", "dark"));

        // Whole replaces the entire set, so Language, left out, becomes null.
        var settled = await Choose(host, new ChangePreferencesInput(Bob, ColourMode: "light", Whole: true));

        Assert.Equal((null, "light"), (settled.Value!.Language, settled.Value.ColourMode));
    }

    [Fact]
    public async Task An_unknown_colour_mode_and_another_s_preferences_without_the_permission_are_refused()
    {
        var host = new Composed().As("alice");

        // pink is not a known colour mode, so it is refused with UnknownPreference, even for one's
        // own preferences.
        Assert.Equal(PeopleFailures.UnknownPreference, (await Choose(host, new ChangePreferencesInput(new UserIdentity("alice"), ColourMode: "pink"))).Error!.Code);
        // Changing someone else's preferences is refused without ChangeOthersPreferences and
        // succeeds with it.
        Assert.Equal(ResultErrorKind.Unauthorized, (await Choose(host, new ChangePreferencesInput(Bob, "nb"))).Error!.Kind);
        Assert.True((await Choose(host.As("alice", ExampleHost.ChangeOthersPreferences), new ChangePreferencesInput(Bob, "nb"))).IsSuccess);
    }

    [Fact]
    public async Task A_deactivated_person_loses_their_access_at_once()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreenEditor");
        // Checked first, so the false at the end can only come from the deactivation.
        Assert.True(await host.As("bob").Holds(ExampleHost.EditScreens));

        var deactivated = await Deactivate(host.As("alice", ExampleHost.Deactivate), Bob);

        // The signed-in alice is recorded as DeactivatedBy.
        Assert.Equal("alice", deactivated.Value!.DeactivatedBy.Value);
        Assert.NotNull(await host.Get<IDeactivationStore>().ReadAsync(Bob));
        // The existing grant no longer counts, without bob signing in again or the grant being
        // touched.
        Assert.False(await host.As("bob").Holds(ExampleHost.EditScreens));
    }

    [Fact]
    public async Task Nobody_deactivates_themselves_someone_deactivated_already_or_the_last_active_administrator()
    {
        var host = new Composed();
        // admin is the only person granted Administrator. alice holds only the Deactivate claim,
        // so admin is the last active administrator.
        await host.Granted("admin", "Administrator");
        host.As("alice", ExampleHost.Deactivate);

        // Deactivating oneself is refused with OwnDeactivation.
        Assert.Equal(PeopleFailures.OwnDeactivation, (await Deactivate(host, new UserIdentity("alice"))).Error!.Code);
        Assert.True((await Deactivate(host, Bob)).IsSuccess);
        // A second deactivation of bob is refused with AlreadyDeactivated rather than written
        // again.
        Assert.Equal(PeopleFailures.AlreadyDeactivated, (await Deactivate(host, Bob)).Error!.Code);
        Assert.Equal(PeopleFailures.LastAdministrator, (await Deactivate(host, new UserIdentity("admin"))).Error!.Code);
    }

    [Fact]
    public async Task An_activated_person_holds_their_access_again()
    {
        var host = new Composed();
        await host.Granted("bob", "ScreenEditor");
        await Deactivate(host.As("alice", ExampleHost.Deactivate), Bob);

        var activated = await Activate(host, Bob);

        // Activation deletes the deactivation record, and bob's untouched grant counts again.
        Assert.True(activated.IsSuccess);
        Assert.Null(await host.Get<IDeactivationStore>().ReadAsync(Bob));
        Assert.True(await host.As("bob").Holds(ExampleHost.EditScreens));
    }

    [Fact]
    public async Task Someone_not_deactivated_is_not_activated()
    {
        var host = new Composed().As("alice", ExampleHost.Deactivate);

        // bob was never deactivated. Each of the two Activate calls fails the same way, with kind
        // NotFound and code NotDeactivated.
        Assert.Equal((ResultErrorKind.NotFound, PeopleFailures.NotDeactivated), ((await Activate(host, Bob)).Error!.Kind, (await Activate(host, Bob)).Error!.Code));
    }
}
