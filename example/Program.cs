// The example: composes Misadex.Application as a product's host does (ExampleHost), over the stand-ins in
// stubs/, and walks each job once, one line of what came back a step.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Misadex.Application.Audit;
using Misadex.Application.Audit.AuditDetails;
using Misadex.Application.Audit.ReadAuditTrail;
using Misadex.Application.Dates;
using Misadex.Application.Example;
using Misadex.Application.Failures;
using Misadex.Application.GrantedAccess;
using Misadex.Application.GrantedAccess.ChangeAccess;
using Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;
using Misadex.Application.GrantedAccess.GrantAccess;
using Misadex.Application.GrantedAccess.ListGrantablePeople;
using Misadex.Application.GrantedAccess.ListGrantedAccess;
using Misadex.Application.GrantedAccess.ReadGrantedAccessSettings;
using Misadex.Application.GrantedAccess.RevokeAccess;
using Misadex.Application.Numbers;
using Misadex.Application.Passwords;
using Misadex.Application.People;
using Misadex.Application.People.ActivatePerson;
using Misadex.Application.People.ChangePreferences;
using Misadex.Application.People.DeactivatePerson;
using Misadex.Application.People.ListPeople;
using Misadex.Application.People.ReadPerson;
using Misadex.Application.Persistence;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.Application.Stubs;
using Misadex.Application.TrashCan;
using Misadex.Application.TrashCan.ListTrashCan;
using Misadex.Application.TrashCan.PurgeFromTrashCan;
using Misadex.Application.TrashCan.ReadTrashCanEntry;
using Misadex.Application.TrashCan.RestoreFromTrashCan;

// With ValidateOnBuild, a registration that cannot be built fails here rather than in a later
// step. With ValidateScopes, a scoped service taken from this root provider throws. The await
// using disposes the provider, and the singletons it made, when the walk ends.
await using var provider = ExampleHost.Compose(new ServiceCollection())
    .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
// Since ValidateScopes is on, resolving this from the root means it is not registered as scoped.
// The walk sets its Principal to choose who the following steps act as.
var principal = provider.GetRequiredService<SignedInPrincipal>();
var failures = provider.GetRequiredService<IFailureText>();
// Taken from the local clock and used only by the typing section at the end.
var today = DateOnly.FromDateTime(DateTime.Today);
// These ids equal the sub claim values given to Person below, so grants made by id reach the
// people who signed in.
var (aliceId, bobId, carolId) = (new UserIdentity("alice"), new UserIdentity("bob"), new UserIdentity("carol"));
var alice = ExampleHost.Person("alice", "Alice Admin", ExampleHost.ItAdministrators);
var bob = ExampleHost.Person("bob", "Bob Builder");

// People sign in; the host's sign-in hands each to the recorder.
var recorder = provider.GetRequiredService<SignInRecorder>();
// Carol's principal is built inline because only her id is needed later.
foreach (var person in new[] { alice, bob, ExampleHost.Person("carol", "Carol Clerk") })
{
    await recorder.SignedInAsync(person);
}
// Read back from the register to show what the recorder stored for each sign-in.
var registered = await provider.GetRequiredService<ISignInRegister>().ListAsync();
Console.WriteLine($"Signed in and registered: {string.Join(", ", registered.Select(person => person.Name))}");

// Alice carries the it-admin role claim, which the bootstrap rule in Compose turns into the
// Administrator profile, whose only permission is GrantAnywhere.
principal.Principal = alice;
// Task.FromResult wraps a plain property read so it fits Run, which expects an asynchronous step.
Console.WriteLine($"Alice, by the bootstrap rule, holds: {string.Join(", ", await Run<GrantedAccessUser, IReadOnlySet<string>>(user => Task.FromResult(user.Profiles)))}");
// Each tuple pairs an id, the display name given with the grant and a profile declared in the
// Screens area.
foreach (var (person, name, profile) in new[] { (aliceId, "Alice Admin", "ScreensSuper"), (bobId, "Bob Builder", "ScreenEditor"), (carolId, "Carol Clerk", "ScreenEditor") })
{
    var granted = await Run<GrantAccess, Result<AccessGrant>>(use => use.ExecuteAsync(new GrantAccessInput(person, name, profile)));
    Console.WriteLine($"Alice grants {name} {profile}: {Said(granted.Error)}");
}
// Auditor is not among the profiles ExampleHost.Profiles declares, and no name is given. Said
// prints done or the refusal's code and text.
var mistake = await Run<GrantAccess, Result<AccessGrant>>(use => use.ExecuteAsync(new GrantAccessInput(carolId, null, "Auditor")));
Console.WriteLine($"Alice grants Carol Auditor: {Said(mistake.Error)}");

var grantedAccess = await Run<ListGrantedAccess, Result<ListGrantedAccessOutput>>(use => use.ExecuteAsync());
Console.WriteLine($"Granted access: {string.Join("; ", grantedAccess.Value!.People.Select(entry => $"{entry.Name} {string.Join(", ", entry.Profiles)}"))}");
var grantable = await Run<ListGrantablePeople, Result<IReadOnlyList<KnownPerson>>>(use => use.ExecuteAsync());
Console.WriteLine($"Grantable people: {string.Join(", ", grantable.Value!.Select(person => person.Name))}");
// One call for Bob: the printed line reads ScreensSuper as the profile given and ScreenEditor as
// the one taken.
var changed = await Run<ChangeAccess, Result>(use => use.ExecuteAsync(new ChangeAccessInput(bobId, null, ["ScreensSuper"], ["ScreenEditor"])));
Console.WriteLine($"Bob's ScreenEditor changed for ScreensSuper: {Said(changed.Error)}");
var revoked = await Run<RevokeAccess, Result>(use => use.ExecuteAsync(new RevokeAccessInput(carolId, "ScreenEditor")));
Console.WriteLine($"Carol's ScreenEditor revoked: {Said(revoked.Error)}");
var settings = await Run<ReadGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync());
Console.WriteLine($"Supers may grant super: {settings.Value!.SupersMayGrantSuper}");
// The settings variable is reused, so the line below prints what the change returned, not the
// earlier read.
settings = await Run<ChangeGrantedAccessSettings, Result<GrantedAccessSettings>>(use => use.ExecuteAsync(new ChangeGrantedAccessSettingsInput(true)));
Console.WriteLine($"Supers may grant super, changed by {settings.Value!.ChangedByName}: {settings.Value.SupersMayGrantSuper}");

var people = await Run<ListPeople, Result<ListPeopleOutput>>(use => use.ExecuteAsync());
Console.WriteLine($"People: {string.Join("; ", people.Value!.People.Select(listed => $"{listed.Person.Name} [{string.Join(", ", listed.Profiles)}]"))}");
var read = await Run<ReadPerson, Result<PersonOutput>>(use => use.ExecuteAsync(bobId));
// The u format prints FirstSeen in the sortable universal pattern.
Console.WriteLine($"Bob: first seen {read.Value!.FirstSeen:u}, holds {string.Join(", ", read.Value.Profiles)}, may be granted {read.Value.Grantable.Count} profiles");
var chosen = await Run<ChangePreferences, Result<PersonPreferences>>(use => use.ExecuteAsync(new ChangePreferencesInput(aliceId, "nb", "dark")));
Console.WriteLine($"Alice's preferences: {chosen.Value!.Language}, {chosen.Value.ColourMode}");
// Deactivation runs as Alice. The principal then switches to Bob only to ask what he may do, and
// back to Alice before the next step. If it were left on Bob, the activation below would run with
// his rights.
var deactivated = await Run<DeactivatePerson, Result<Deactivation>>(use => use.ExecuteAsync(new DeactivatePersonInput(bobId, "Bob Builder")));
principal.Principal = bob;
var bobMayEdit = await Run<ICurrentUser, bool>(user => Task.FromResult(user.HasPermission(ExampleHost.EditScreens)));
principal.Principal = alice;
Console.WriteLine($"Bob deactivated by {deactivated.Value!.DeactivatedByName}; Bob may edit screens now: {bobMayEdit}");
var activated = await Run<ActivatePerson, Result>(use => use.ExecuteAsync(new ActivatePersonInput(bobId)));
principal.Principal = bob;
bobMayEdit = await Run<ICurrentUser, bool>(user => Task.FromResult(user.HasPermission(ExampleHost.EditScreens)));
principal.Principal = alice;
Console.WriteLine($"Bob activated: {Said(activated.Error)}; Bob may edit screens now: {bobMayEdit}");

// A change to one of the product's own records, kept with its before and after.
var lobby = new Screen("Lobby", "Ground floor", "key-1", [new ScreenPort("hdmi", "port-key")]);
// Name and Location are compared in the open, ApiKey is recorded as a secret and Ports is left
// out. Between then builds an AuditChange from the two records.
var changes = new AuditChanges<Screen>()
    .Member("Name", screen => screen.Name).Member("Location", screen => screen.Location)
    .Secret("ApiKey", screen => screen.ApiKey).Ignore("Ports");
var change = await Run<IAuditTrail, AuditChange>(async trail =>
{
    // The with copy changes only Location and ApiKey, so those are the two declared members that
    // differ.
    var between = changes.Between(lobby, lobby with { Location = "First floor", ApiKey = "key-2" });
    await trail.ChangedAsync("MoveScreen", AuditSubject.Of("Screen", "lobby"), between);
    return between;
});
Console.WriteLine($"Recorded the lobby screen {change.Kind}: {string.Join(", ", change.Details.Select(detail => detail.Member))}");
// Records[0] is the first record of this page. Id!.Value below presumes the stored record carries
// an id.
var page = await Run<ReadAuditTrail, Result<ReadAuditTrailOutput>>(use => use.ExecuteAsync(new ReadAuditTrailInput(0, 3)));
Console.WriteLine($"The trail, newest first: {string.Join(", ", page.Value!.Records.Select(record => $"{record.Operation} {record.Outcome}"))}; more may remain: {page.Value.MoreMayRemain}");
var details = await Run<ReadAuditDetails, Result<IReadOnlyList<AuditDetail>>>(use => use.ExecuteAsync(new ReadAuditDetailsInput(page.Value.Records[0].Id!.Value)));
Console.WriteLine($"Its details: {string.Join(", ", details.Value!.Select(detail => detail.Secret ? $"{detail.Member} (secret)" : $"{detail.Member} {detail.Before?.Value} -> {detail.After?.Value}"))}");
// The subject kind and id match AuditSubject.Of("Screen", "lobby") above, and the int returned is
// printed as how many were erased.
var erased = await Run<EraseAuditDetails, Result<int>>(use => use.ExecuteAsync(new EraseAuditDetailsInput("Screen", "lobby", "The screen's owner asked")));
Console.WriteLine($"Details of the lobby screen erased: {erased.Value}");

// The product's records, deleted into the trash can and out again.
var store = provider.GetRequiredService<InMemoryTrashCanStore>();
// The reference Put returns is kept to ask later whether the lobby screen is live.
var lobbyScreen = store.Put("lobby", lobby);
// Its Location is "Retired", for which ScreenRules.FindObstaclesAsync returns the
// Screens.LocationRetired business-rule error.
store.Put("hall", new Screen("Hall", "Retired", "key-3", []));
store.Put("lobby-log", new ScreenLog("The lobby screen went dark at nine"));
// The log goes into the trash can in the same deletion as its screen. Its kind is declared
// KeptNotRestorable with a seven-day horizon.
var deleted = await Run<ITrashCan, SaveOutcome>(trash => trash.DeleteAsync(TrashCanDeletion.Of<Screen>("lobby", "Lobby screen").With<ScreenLog>(["lobby-log"])));
await Run<ITrashCan, SaveOutcome>(trash => trash.DeleteAsync(TrashCanDeletion.Of<Screen>("hall", "Hall screen")));
Console.WriteLine($"The lobby screen, with its log, and the hall screen deleted: {deleted}; the lobby screen live: {store.Find(lobbyScreen) is not null}");
var listing = await Run<ListTrashCan, Result<IReadOnlyList<TrashCanListing>>>(use => use.ExecuteAsync(new ListTrashCanInput()));
Console.WriteLine($"In the trash can: {string.Join("; ", listing.Value!.Select(listed => $"{listed.Entry.Id} {listed.Entry.Title} by {listed.Entry.DeletedBy.EffectiveName}"))}");
// The entries are taken by position, so the order in which ListTrashCan returns them decides which
// id is the lobby's and which the hall's.
var (lobbyEntry, hallEntry) = (listing.Value![0].Entry.Id, listing.Value[1].Entry.Id);
var entry = await Run<ReadTrashCanEntry, Result<TrashCanEntryView>>(use => use.ExecuteAsync(new ReadTrashCanEntryInput(lobbyEntry)));
// Fields named apiKey and ports.secret are declared Secret for the Screen kind in Compose; a
// Hidden field prints as (hidden) instead of its value.
Console.WriteLine($"Entry {lobbyEntry}: {string.Join(", ", entry.Value!.Contents.Documents[0].Fields.Select(field => $"{field.Name}={(field.Hidden ? "(hidden)" : field.Value)}"))}; obstacles: {entry.Value.Obstacles.Count}");
var refused = await Run<RestoreFromTrashCan, Result<TrashCanReference>>(use => use.ExecuteAsync(new RestoreFromTrashCanInput(hallEntry)));
Console.WriteLine($"The hall screen restored: {Said(refused.Error)}");
var restored = await Run<RestoreFromTrashCan, Result<TrashCanReference>>(use => use.ExecuteAsync(new RestoreFromTrashCanInput(lobbyEntry)));
// Dropping("apiKey") in Compose is what the property pattern checks for. It matches only a live
// Screen whose ApiKey is null.
Console.WriteLine($"The lobby screen restored: {Said(restored.Error)}; live again, its key left off: {store.Find(lobbyScreen) is Screen { ApiKey: null }}");
// The refused hall screen is still in the trash can, so it is there to purge.
var purged = await Run<PurgeFromTrashCan, Result>(use => use.ExecuteAsync(new PurgeFromTrashCanInput(hallEntry)));
Console.WriteLine($"The hall screen purged: {Said(purged.Error)}");

// The retention runs a host schedules, here on a clock two months on, past both horizons.
await Run<ITrashCan, SaveOutcome>(trash => trash.DeleteAsync(TrashCanDeletion.Of<Screen>("lobby", "Lobby screen")));
// 60 days lies past both horizons declared in Compose: 30 days for Screen and 7 for ScreenLog.
var later = new Later(TimeSpan.FromDays(60));
// Run resolves IServiceProvider from the scope, which gives the scope's own provider. Every
// service here is therefore scoped to this run, and the run is handed Later as its clock.
var trashKept = await Run<IServiceProvider, TrashCanRetentionResult>(scoped => new TrashCanRetentionRun(
    scoped.GetRequiredService<TrashCanRegistration>(), TrashCanRetentionPolicy.KeepIndefinitely,
    scoped.GetRequiredService<ITrashCanRetention>(), scoped.GetRequiredService<ITrashCanStore>(),
    scoped.GetRequiredService<IAuditTrail>(), scoped, scoped.GetRequiredService<ILogger<TrashCanRetentionRun>>(), later).RunAsync());
Console.WriteLine($"Trash can retention, two months on: {trashKept.Purged} purged, {trashKept.Failed} failed");
// Built from the root provider outside Run. Keeping 30 days on a clock moved 60 days on puts every
// record made in this walk before the cutoff.
var auditKept = await new AuditRetentionRun(provider.GetRequiredService<IAuditRetention>(),
    AuditRetentionPolicy.KeepFor(TimeSpan.FromDays(30)), later, provider.GetRequiredService<IAuditDetailsStore>()).RunAsync();
Console.WriteLine($"Audit retention, two months on, keeping 30 days: {auditKept} records removed");

// Typing.
var typed = DateRange.Read("1.3..15.3", today, "dd.MM.yyyy")!.Value;
// Named is called twice, once for First and once for Last. Both calls use the same today, so they
// describe one range.
Console.WriteLine($"'1.3..15.3' is {typed.First:yyyy-MM-dd} to {typed.Last:yyyy-MM-dd}; 'lm' is {DateRange.Named("lm", today)!.Value.First:yyyy-MM-dd} to {DateRange.Named("lm", today)!.Value.Last:yyyy-MM-dd}");
var sum = TypedNumber.Read("1.125,50 + 2*3")!.Value;
Console.WriteLine($"'1.125,50 + 2*3' is {sum}, written {TypedNumber.Write(sum, CultureInfo.GetCultureInfo("de-DE"), 2)} in de-DE; '10..20,5' is {NumberRange.Read("10..20,5")}");
Console.WriteLine($"A password: {new PronounceablePasswordGenerator().GenerateSingle(10)}");

// Each step in a scope of its own, as a host's request is.
async Task<T> Run<TService, T>(Func<TService, Task<T>> step) where TService : notnull
{
    // The scope is disposed only after the step's task is awaited. Returning the task without
    // awaiting it would dispose the scoped services while the step still used them.
    await using var scope = provider.CreateAsyncScope();
    return await step(scope.ServiceProvider.GetRequiredService<TService>());
}

// A null error prints done. Otherwise the error's code is printed with its text from IFailureText,
// whose catalogue AddFailureText registers.
string Said(ResultError? error) => error is null ? "done" : $"refused ({error.Code}): {failures.TextFor(error)}";

/// <summary>The system clock, moved on.</summary>
sealed class Later(TimeSpan by) : TimeProvider
{
    /// <summary>
    /// Only GetUtcNow is shifted. The base class builds GetLocalNow on it, so local time moves too,
    /// while GetTimestamp and timers keep the system's values.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + by;
}
