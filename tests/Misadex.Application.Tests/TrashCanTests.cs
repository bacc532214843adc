/*
 * Runs the trash can through a composed service host. Records are put into its in-memory store and
 * deleted into entries through ITrashCan. The entries are then listed, read, restored and purged
 * through the use cases, and retention runs are timed by the host's clock. Each test builds its
 * own host, so the store, the audit trail and the clock are shared only within that test. Entry
 * ids are not chosen by the caller: most tests take them from a listing after the delete, and they
 * read the expected audit records back from host.Trail.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Misadex.Application.Audit;
using Misadex.Application.Example;
using Misadex.Application.Persistence;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.Application.Stubs;
using Misadex.Application.TrashCan;
using Misadex.Application.TrashCan.ListTrashCan;
using Misadex.Application.TrashCan.PurgeFromTrashCan;
using Misadex.Application.TrashCan.ReadTrashCanEntry;
using Misadex.Application.TrashCan.RestoreFromTrashCan;

namespace Misadex.Application.Tests;

public sealed class TrashCanTests
{
    /// <summary>
    /// Screen with two secret values, the API key and the port's key, which a read reports as
    /// hidden fields; a restore brings the ports back equal but the API key back null.
    /// </summary>
    private static readonly Screen Lobby = new("Lobby", "Ground floor", "key-1", [new ScreenPort("hdmi", "port-key")]);

    /// <summary>
    /// Unlike the use cases this returns a bare SaveOutcome, and a kind the host never registered
    /// makes it throw InvalidOperationException instead of failing a result.
    /// </summary>
    private static Task<SaveOutcome> Delete(Composed host, TrashCanDeletion deletion) =>
        host.Run<ITrashCan, SaveOutcome>(trash => trash.DeleteAsync(deletion));

    /// <summary>
    /// Puts the record, deletes it with its id doubling as the title, and finds its entry in the
    /// caller's own listing by record id. Single throws if the caller cannot see the entry or two
    /// listed entries hold that id, so each test uses distinct ids.
    /// </summary>
    private static async Task<string> Deleted<TRecord>(Composed host, string id, TRecord record) where TRecord : class
    {
        host.Get<InMemoryTrashCanStore>().Put(id, record);
        await Delete(host, TrashCanDeletion.Of<TRecord>(id, id));
        return (await Listed(host)).Value!.Single(listed => listed.Entry.Record.Id == id).Entry.Id;
    }

    /// <summary>
    /// A null kind lists entries of every kind, while an unregistered kind fails with
    /// KindNotRegistered.
    /// </summary>
    private static Task<Result<IReadOnlyList<TrashCanListing>>> Listed(Composed host, string? kind = null) =>
        host.Run<ListTrashCan, Result<IReadOnlyList<TrashCanListing>>>(use => use.ExecuteAsync(new ListTrashCanInput(kind)));

    private static Task<Result<TrashCanEntryView>> Read(Composed host, string entry) =>
        host.Run<ReadTrashCanEntry, Result<TrashCanEntryView>>(use => use.ExecuteAsync(new ReadTrashCanEntryInput(entry)));

    private static Task<Result<TrashCanReference>> Restore(Composed host, string entry) =>
        host.Run<RestoreFromTrashCan, Result<TrashCanReference>>(use => use.ExecuteAsync(new RestoreFromTrashCanInput(entry)));

    private static Task<Result> Purge(Composed host, string entry) =>
        host.Run<PurgeFromTrashCan, Result>(use => use.ExecuteAsync(new PurgeFromTrashCanInput(entry)));

    /// <summary>
    /// Builds the retention run by hand from the scoped registration, store, audit trail and
    /// logger, passing the host's clock so Clock.Advance moves the moment each entry's age is
    /// measured at.
    /// </summary>
    private static Task<TrashCanRetentionResult> Retain(Composed host) => host.Run<IServiceProvider, TrashCanRetentionResult>(scoped =>
        new TrashCanRetentionRun(scoped.GetRequiredService<TrashCanRegistration>(), TrashCanRetentionPolicy.KeepIndefinitely,
            scoped.GetRequiredService<ITrashCanRetention>(), scoped.GetRequiredService<ITrashCanStore>(), scoped.GetRequiredService<IAuditTrail>(),
            scoped, scoped.GetRequiredService<ILogger<TrashCanRetentionRun>>(), host.Clock).RunAsync());

    /// <summary>The example's screens, which others restore by a permission, and notes, by the rules.</summary>
    private static Composed WithNotes() => new(services => services.AddMisadexTrashCan(trash => trash
        .Rights(ExampleHost.BrowseTrash, ExampleHost.PurgeTrash, ExampleHost.NotPermitted)
        .Kind<Screen>("Screen", kind => kind.OthersBy(ExampleHost.EditScreens).KeptFor(TimeSpan.FromDays(30)))
        .Kind<Note>("Note", kind => kind.Rules<NoteRules>().KeptIndefinitely())));

    [Fact]
    public async Task A_record_and_those_named_with_it_are_deleted_into_one_entry()
    {
        // The acting user becomes the entry's DeletedBy effective identity.
        var host = new Composed().As("alice");
        var store = host.Get<InMemoryTrashCanStore>();
        var lobby = store.Put("lobby", Lobby);
        var log = store.Put("log", new ScreenLog("Went dark"));

        // The title's surrounding spaces are trimmed, the log travels in the same entry under
        // With, and BelongingTo makes the entry findable by its Site owner.
        var deleted = await Delete(host, TrashCanDeletion.Of<Screen>("lobby", " Lobby screen ").With<ScreenLog>(["log"]).BelongingTo("Site", "hq"));

        Assert.Equal(SaveOutcome.Saved, deleted);
        Assert.Null(store.Find(lobby));
        Assert.Null(store.Find(log));
        var entry = Assert.Single(await store.ListAsync(new TrashCanQuery(BelongsTo: new TrashCanReference("Site", "hq"))));
        Assert.Equal((lobby, "Lobby screen", "alice"), (entry.Record, entry.Title, entry.DeletedBy.EffectiveIdentity?.Value));
        Assert.Equal([log], entry.With);
        // Note is not registered in the default host, so deleting one throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Delete(host, TrashCanDeletion.Of<Note>("note", "A note")));
    }

    [Fact]
    public async Task The_trash_can_lists_one_s_own_entries_and_everyone_s_to_a_browser()
    {
        var host = new Composed();
        // Each user deletes one record, so the listings below differ only in who asks.
        await Deleted(host.As("alice"), "lobby", Lobby);
        await Deleted(host.As("bob"), "log", new ScreenLog("Went dark"));

        var own = await Listed(host.As("alice"));
        // BrowseTrash widens the listing to everyone's entries; the screen comes first and is
        // restorable, and the log is not.
        var all = await Listed(host.As("browser", ExampleHost.BrowseTrash));
        var logs = await Listed(host, "ScreenLog");

        Assert.Equal("lobby", Assert.Single(own.Value!).Entry.Record.Id);
        Assert.Equal([true, false], all.Value!.Select(listed => listed.Restorable));
        Assert.Equal("Screens.LogNotRestorable", Assert.Single(logs.Value!).NotRestorableCode);
        // A kind filter that names no registered kind fails as a result rather than listing
        // nothing.
        Assert.Equal(TrashCanFailures.KindNotRegistered, (await Listed(host, "Poster")).Error!.Code);
    }

    [Fact]
    public async Task An_entry_is_read_with_its_secrets_hidden_by_path_and_inside_a_list()
    {
        var host = new Composed().As("alice");
        var entry = await Deleted(host, "lobby", Lobby);

        var read = await Read(host, entry);

        // The document's Value stays null. Its contents come only as flattened fields named by
        // path, with a list item indexed as ports[0], and hidden fields carry no value.
        var document = Assert.Single(read.Value!.Contents.Documents);
        Assert.Null(document.Value);
        Assert.Equal(
            [("name", "Lobby", false), ("location", "Ground floor", false), ("apiKey", null, true), ("ports[0].kind", "hdmi", false), ("ports[0].secret", null, true)],
            document.Fields.Select(field => (field.Name, field.Value, field.Hidden)));
        // Alice may restore her own entry but may not purge it without PurgeTrash.
        Assert.Equal((0, true, false), (read.Value.Obstacles.Count, read.Value.MayRestore, read.Value.MayPurge));
    }

    [Fact]
    public async Task Someone_else_s_entry_is_not_read_without_the_right_to_browse()
    {
        var host = new Composed();
        var entry = await Deleted(host.As("alice"), "lobby", Lobby);

        // Without BrowseTrash another user's entry is refused outright; with it, the read succeeds
        // and the entry has no obstacles.
        Assert.Equal(ResultErrorKind.Unauthorized, (await Read(host.As("bob"), entry)).Error!.Kind);
        Assert.Empty((await Read(host.As("bob", ExampleHost.BrowseTrash), entry)).Value!.Obstacles);
    }

    [Fact]
    public async Task A_restore_brings_the_restorable_records_back_and_records_what_it_did()
    {
        var host = new Composed().As("alice");
        var store = host.Get<InMemoryTrashCanStore>();
        var lobby = store.Put("lobby", Lobby);
        var log = store.Put("log", new ScreenLog("Went dark"));
        await Delete(host, TrashCanDeletion.Of<Screen>("lobby", "Lobby screen").With<ScreenLog>(["log"]));

        // The entry id comes from the listing, since the delete returns only an outcome.
        var restored = await Restore(host, (await Listed(host)).Value![0].Entry.Id);

        Assert.Equal(lobby, restored.Value);
        var back = Assert.IsType<Screen>(store.Find(lobby));
        Assert.Equal(Lobby.Ports, back.Ports);
        // Everything but the API key comes back as it was deleted.
        Assert.Equal(Lobby with { ApiKey = null!, Ports = back.Ports }, back);
        // ScreenLog cannot be restored, so the log is purged as part of the restore instead of
        // coming back, and the audit trail records one Restored and one Purged change under the
        // restore operation.
        Assert.Null(store.Find(log));
        Assert.Empty((await Listed(host)).Value!);
        Assert.Equal([(AuditChangeKind.Restored, "lobby"), (AuditChangeKind.Purged, "log")],
            host.Trail.Where(record => record.Operation == "RestoreFromTrashCan").Select(record => (record.Change!.Value, record.Subject.Identifier)));
    }

    [Fact]
    public async Task Someone_else_s_entry_is_restored_by_the_kind_s_permission_or_by_its_rules()
    {
        var host = WithNotes().As("alice");
        await Deleted(host, "lobby", Lobby);
        await Deleted(host, "shared", new Note("Shared: the rota"));
        await Deleted(host, "private", new Note("Private: my shifts"));

        // Bob holds EditScreens, the Screen kind's permission for others' entries. Notes go
        // through NoteRules, which pass "shared" but not "private" because Deleted uses the id as
        // the title.
        var seen = await Listed(host.As("bob", ExampleHost.EditScreens));

        Assert.Equal(["lobby", "shared"], seen.Value!.Select(listed => listed.Entry.Record.Id));
        foreach (var listed in seen.Value!)
        {
            Assert.True((await Restore(host, listed.Entry.Id)).IsSuccess);
        }
    }

    [Fact]
    public async Task A_restore_is_refused_for_what_stands_in_its_way()
    {
        var host = new Composed().As("alice");
        var log = await Deleted(host, "log", new ScreenLog("Went dark"));
        var hall = await Deleted(host, "hall", new Screen("Hall", "Retired", "key-2", []));
        var lobby = await Deleted(host, "lobby", Lobby);
        // A live record now holds the lobby id, so restoring the deleted lobby would collide with
        // it.
        host.Get<InMemoryTrashCanStore>().Put("lobby", Lobby with { Name = "New lobby" });

        // A record kind that cannot be restored shows up as an obstacle on read.
        Assert.Equal("Screens.LogNotRestorable", Assert.Single((await Read(host, log)).Value!.Obstacles).Code);
        // The screen's own rules refuse a restore to a retired location.
        Assert.Equal(ScreenRules.LocationRetired, (await Restore(host, hall)).Error!.Code);
        Assert.Equal(TrashCanFailures.IdTaken, (await Restore(host, lobby)).Error!.Code);
        // The refused restore leaves the live record untouched.
        Assert.Equal("New lobby", ((Screen)host.Get<InMemoryTrashCanStore>().Find(new TrashCanReference("Screen", "lobby"))!).Name);
    }

    [Fact]
    public async Task A_document_of_an_unregistered_kind_or_not_of_its_kind_s_type_stands_in_the_way()
    {
        // This store registers Note as "Screen" and ScreenPort as "Poster", unlike the host, so
        // its entries clash with what the host's use cases expect.
        var store = new InMemoryTrashCanStore(new TrashCanRegistration().Kind<Note>("Screen").Kind<ScreenPort>("Poster"));
        var host = new Composed(services => services.AddSingleton(store)).As("alice");
        var alice = AuditActor.Person(new UserIdentity("alice"), new UserIdentity("alice"));
        store.Put("odd", new Note("Not a screen"));
        store.Put("poster", new ScreenPort("wall", "key"));
        // Moving straight into the store bypasses ITrashCan and its registration check.
        await store.MoveAsync(new TrashCanMove(TrashCanDeletion.Of<Note>("odd", "Odd"), alice, host.Clock.GetUtcNow()));
        await store.MoveAsync(new TrashCanMove(TrashCanDeletion.Of<ScreenPort>("poster", "Poster"), alice, host.Clock.GetUtcNow()));

        // The in-memory store numbers entries from 1 in the order they are moved. The note filed
        // under the host's Screen kind is the wrong type and reads as Unreadable, while the
        // poster's kind is unknown to the host and blocks a restore.
        Assert.Equal(TrashCanFailures.Unreadable, Assert.Single((await Read(host, "1")).Value!.Obstacles).Code);
        Assert.Equal(TrashCanFailures.KindNotRegistered, (await Restore(host, "2")).Error!.Code);
    }

    [Fact]
    public async Task An_entry_gone_is_not_restored_again()
    {
        var host = new Composed().As("alice");
        var entry = await Deleted(host, "lobby", Lobby);
        await Restore(host, entry);

        var again = await Restore(host, entry);

        // The entry left the trash can with the first restore, so the second finds nothing.
        Assert.Equal((ResultErrorKind.NotFound, TrashCanFailures.EntryGone), (again.Error!.Kind, again.Error.Code));
    }

    [Fact]
    public async Task A_purge_takes_the_entry_out_for_good_for_a_holder_of_the_right_only()
    {
        var host = new Composed();
        var entry = await Deleted(host.As("alice"), "lobby", Lobby);

        // Having deleted the entry does not grant purging it; only PurgeTrash does.
        Assert.Equal(ResultErrorKind.Unauthorized, (await Purge(host, entry)).Error!.Kind);
        Assert.True((await Purge(host.As("alice", ExampleHost.PurgeTrash), entry)).IsSuccess);
        Assert.Null(await host.Get<ITrashCanStore>().FindAsync(entry));
        // The purge is the last audit record written.
        Assert.Equal(AuditChangeKind.Purged, host.Trail[^1].Change);
    }

    [Fact]
    public async Task Retention_purges_the_entries_older_than_their_kinds_horizons()
    {
        var host = new Composed().As("alice");
        await Deleted(host, "log", new ScreenLog("Went dark"));
        await Deleted(host, "lobby", Lobby);
        // Eight days pass the log's horizon but not the screen's.
        host.Clock.Advance(TimeSpan.FromDays(8));

        var kept = await Retain(host);

        // The first count is the number of entries purged.
        Assert.Equal(new TrashCanRetentionResult(1, 0), kept);
        Assert.Equal("lobby", Assert.Single((await Listed(host)).Value!).Entry.Record.Id);
        // The retention purge is audited under the run's own operation name, one record before the
        // last.
        Assert.Equal((TrashCanRetentionRun.Operation, AuditChangeKind.Purged), (host.Trail[^2].Operation, host.Trail[^2].Change!.Value));
    }

    [Fact]
    public async Task Retention_keeps_an_entry_for_the_longest_horizon_among_its_records()
    {
        var host = new Composed().As("alice");
        var store = host.Get<InMemoryTrashCanStore>();
        store.Put("lobby", Lobby);
        store.Put("log", new ScreenLog("Went dark"));
        await Delete(host, TrashCanDeletion.Of<Screen>("lobby", "Lobby").With<ScreenLog>(["log"]));

        // The log alone would be purged at eight days, but the screen in the same entry keeps it;
        // after 31 days in all, the entry goes.
        host.Clock.Advance(TimeSpan.FromDays(8));
        Assert.Equal(new TrashCanRetentionResult(0, 0), await Retain(host));
        host.Clock.Advance(TimeSpan.FromDays(23));
        Assert.Equal(new TrashCanRetentionResult(1, 0), await Retain(host));
    }

    [Fact]
    public async Task Retention_skips_an_entry_holding_a_kind_kept_indefinitely()
    {
        var host = WithNotes().As("alice");
        var store = host.Get<InMemoryTrashCanStore>();
        store.Put("lobby", Lobby);
        store.Put("note", new Note("Shared: on the lobby screen"));
        // The note is kept indefinitely in this host, so this whole entry is skipped however old
        // it gets.
        await Delete(host, TrashCanDeletion.Of<Screen>("lobby", "Lobby").With<Note>(["note"]));
        await Deleted(host, "hall", Lobby with { Name = "Hall" });
        // A year exceeds the screen's 30 days, so only the hall entry is purged.
        host.Clock.Advance(TimeSpan.FromDays(365));

        Assert.Equal(new TrashCanRetentionResult(1, 0), await Retain(host));
        Assert.Equal("lobby", Assert.Single((await Listed(host)).Value!).Entry.Record.Id);
    }

    /// <summary>
    /// Record kind registered only by WithNotes.
    /// </summary>
    private sealed record Note(string Text);

    /// <summary>
    /// Rules for Note: never an obstacle, and another user may restore a note only when its title
    /// starts with lowercase "shared". The comparison is ordinal, so case counts.
    /// </summary>
    private sealed class NoteRules : IRestoreRules<Note>
    {
        public Task<IReadOnlyList<ResultError>> FindObstaclesAsync(DeletedRecord<Note> deleted, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ResultError>>([]);

        public Task<bool> MayRestoreOthersAsync(TrashCanEntry entry, ICurrentUser user, CancellationToken ct = default) =>
            Task.FromResult(entry.Title.StartsWith("shared", StringComparison.Ordinal));
    }
}
