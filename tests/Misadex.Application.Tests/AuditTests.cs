/*
 * Tests the audit part end to end: writing the trail, reading it a page at a time, reading and
 * erasing a change's details, retention, a failing audit store, and the building blocks
 * AuditChanges and AuditValue. Each test builds a fresh Composed host, signs in with As as a named
 * person holding the listed permissions, runs the use case through the host, then inspects
 * host.Trail and the details store. The helpers Changes and Moved supply a change to record. A
 * record and its details are linked by the record's Id.
 */
using Misadex.Application.Audit;
using Misadex.Application.Audit.AuditDetails;
using Misadex.Application.Audit.ReadAuditTrail;
using Misadex.Application.Example;
using Misadex.Application.GrantedAccess;
using Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;
using Misadex.Application.Results;
using Microsoft.Extensions.DependencyInjection;

namespace Misadex.Application.Tests;

public sealed class AuditTests
{
    /// <summary>
    /// The fixture every change starts from. It has no ports, so the ignored Ports member never
    /// differs between before and after.
    /// </summary>
    private static readonly Screen Lobby = new("Lobby", "Ground floor", "key-1", []);

    /// <summary>
    /// Accounts for each member of Screen: Name and Location as plain values, ApiKey as a secret,
    /// and Ports ignored. The test at 756 shows that a member left out of the list is reported as
    /// unlisted.
    /// </summary>
    private static AuditChanges<Screen> Changes() => new AuditChanges<Screen>()
        .Member("Name", screen => screen.Name)
        .Member("Location", screen => screen.Location)
        .Secret("ApiKey", screen => screen.ApiKey)
        .Ignore("Ports");

    /// <summary>
    /// Appends one Changed record under the given id. Only Location differs between the two
    /// screens, so its details hold a single entry: Location, from Ground floor to First floor.
    /// </summary>
    private static Task Moved(Composed host, string id) => host.Run<IAuditTrail>(trail => trail.ChangedAsync(
        "MoveScreen", AuditSubject.Of("Screen", id), Changes().Between(Lobby, Lobby with { Location = "First floor" })));

    [Fact]
    public async Task The_trail_records_a_change_under_the_person_and_its_details_under_the_record()
    {
        var host = new Composed().As("alice");

        await Moved(host, "lobby");

        var record = Assert.Single(host.Trail);
        Assert.Equal("MoveScreen", record.Operation);
        Assert.Equal(AuditChangeKind.Changed, record.Change);
        Assert.Equal("alice", record.Actor.ActingIdentity?.Value);
        var detail = Assert.Single(await host.Get<IAuditDetailsStore>().ReadAsync(record.Id!.Value));
        Assert.Equal(("Location", "Ground floor", "First floor"), (detail.Member, detail.Before?.Value, detail.After?.Value));
    }

    [Fact]
    public async Task The_trail_is_read_a_page_at_a_time_newest_first()
    {
        // Read newest first, the records are Third, Second, First. Input (1, 1) skips one and
        // takes one, which gives Second. First is still left, so MoreMayRemain is true, and the
        // read itself is recorded last.
        var host = new Composed().As("auditor", ExampleHost.ReadTrail);
        foreach (var operation in new[] { "First", "Second", "Third" })
        {
            await host.Run<IAuditTrail>(trail => trail.PerformedAsync(operation, AuditSubject.OfSet("Screen")));
        }

        var page = await host.Run<ReadAuditTrail, Result<ReadAuditTrailOutput>>(use => use.ExecuteAsync(new ReadAuditTrailInput(1, 1)));

        Assert.Equal("Second", Assert.Single(page.Value!.Records).Operation);
        Assert.True(page.Value.MoreMayRemain);
        Assert.Equal("ReadAuditTrail", host.Trail[^1].Operation);
    }

    [Fact]
    public async Task Reading_the_trail_without_the_permission_is_refused_and_recorded()
    {
        // A person holding no permission is refused. The refusal is still written, and it is the
        // trail's only record: Refused, with the same code as the error.
        var host = new Composed().As("nobody");

        var page = await host.Run<ReadAuditTrail, Result<ReadAuditTrailOutput>>(use => use.ExecuteAsync(new ReadAuditTrailInput(0, 10)));

        Assert.Equal((ResultErrorKind.Unauthorized, ExampleHost.NotPermitted), (page.Error!.Kind, page.Error.Code));
        var refusal = Assert.Single(host.Trail);
        Assert.Equal((AuditOutcome.Refused, ExampleHost.NotPermitted), (refusal.Outcome, refusal.OutcomeCode));
    }

    [Fact]
    public async Task A_change_s_details_are_read_by_a_holder_of_both_permissions()
    {
        // Reading details needs both ReadTrail and ReadDetails. The loop at 658 shows that either
        // one alone is refused.
        var host = new Composed().As("auditor", ExampleHost.ReadTrail, ExampleHost.ReadDetails);
        await Moved(host, "lobby");

        var details = await host.Run<ReadAuditDetails, Result<IReadOnlyList<AuditDetail>>>(
            use => use.ExecuteAsync(new ReadAuditDetailsInput(host.Trail[0].Id!.Value)));

        Assert.Equal("Location", Assert.Single(details.Value!).Member);
        Assert.Equal("ReadAuditDetails", host.Trail[^1].Operation);
    }

    [Fact]
    public async Task A_change_s_details_are_refused_to_a_holder_of_either_permission_alone()
    {
        foreach (var held in new[] { ExampleHost.ReadTrail, ExampleHost.ReadDetails })
        {
            // Each pass builds a new host, so Trail[0] is always that pass's own Moved record.
            var host = new Composed().As("auditor", held);
            await Moved(host, "lobby");

            var details = await host.Run<ReadAuditDetails, Result<IReadOnlyList<AuditDetail>>>(
                use => use.ExecuteAsync(new ReadAuditDetailsInput(host.Trail[0].Id!.Value)));

            Assert.Equal(ResultErrorKind.Unauthorized, details.Error!.Kind);
        }
    }

    [Fact]
    public async Task Erasing_a_subject_s_details_erases_them_all_and_records_why()
    {
        // Two changes are recorded under lobby and one under hall. Erasing lobby counts the two
        // lobby records whose details go, and the hall record, Trail[2], keeps its details.
        var host = new Composed().As("officer", ExampleHost.EraseDetails);
        await Moved(host, "lobby");
        await Moved(host, "lobby");
        await Moved(host, "hall");

        var erased = await host.Run<EraseAuditDetails, Result<int>>(
            use => use.ExecuteAsync(new EraseAuditDetailsInput("Screen", "lobby", " The owner asked ")));

        Assert.Equal(2, erased.Value);
        Assert.NotEmpty(await host.Get<IAuditDetailsStore>().ReadAsync(host.Trail[2].Id!.Value));
        // The reason is stored trimmed: " The owner asked " becomes "The owner asked".
        Assert.Equal(("EraseAuditDetails", "The owner asked"), (host.Trail[^1].Operation, host.Trail[^1].Reason));
    }

    [Fact]
    public async Task Erasing_details_without_a_reason_is_refused_and_erases_nothing()
    {
        // A reason of whitespace alone counts as none. The erase fails with ReasonRequired and the
        // details survive.
        var host = new Composed().As("officer", ExampleHost.EraseDetails);
        await Moved(host, "lobby");

        var erased = await host.Run<EraseAuditDetails, Result<int>>(
            use => use.ExecuteAsync(new EraseAuditDetailsInput("Screen", "lobby", " ")));

        Assert.Equal(AuditFailures.ReasonRequired, erased.Error!.Code);
        Assert.NotEmpty(await host.Get<IAuditDetailsStore>().ReadAsync(host.Trail[0].Id!.Value));
    }

    [Fact]
    public async Task Retention_removes_the_records_older_than_its_horizon_with_their_details_and_none_without_one()
    {
        // The clock moves 31 days between the two changes. Keeping indefinitely removes nothing. A
        // 30-day horizon removes the old record, since 31 is more than 30, and its details with
        // it, while the new one stays.
        var host = new Composed().As("alice");
        await Moved(host, "old");
        host.Clock.Advance(TimeSpan.FromDays(31));
        await Moved(host, "new");
        var (oldId, newId) = (host.Trail[0].Id!.Value, host.Trail[1].Id!.Value);
        var (retention, details) = (host.Get<IAuditRetention>(), host.Get<IAuditDetailsStore>());

        Assert.Equal(0, await new AuditRetentionRun(retention, AuditRetentionPolicy.KeepIndefinitely, host.Clock, details).RunAsync());
        Assert.Equal(1, await new AuditRetentionRun(retention, AuditRetentionPolicy.KeepFor(TimeSpan.FromDays(30)), host.Clock, details).RunAsync());
        Assert.Equal("new", Assert.Single(host.Trail).Subject.Identifier);
        Assert.Empty(await details.ReadAsync(oldId));
        Assert.NotEmpty(await details.ReadAsync(newId));
    }

    [Fact]
    public async Task The_trail_writes_on_when_its_store_fails_and_raises_the_loss()
    {
        // The later registration replaces the stub's IAuditStore for single resolution, so every
        // append throws.
        var host = new Composed(services => services.AddSingleton<IAuditStore, FailingAuditStore>())
            .As("alice", ExampleHost.ChangeAccessSettings);

        // The settings change still succeeds and is saved. The lost record surfaces only as one
        // open RecordLost notice.
        var changed = await host.Run<ChangeGrantedAccessSettings, Result<GrantedAccessSettings>>(
            use => use.ExecuteAsync(new ChangeGrantedAccessSettingsInput(true)));

        Assert.True(changed.IsSuccess);
        Assert.True((await host.Get<IGrantedAccessStore>().ReadSettingsAsync()).SupersMayGrantSuper);
        Assert.Equal(AuditTrail.RecordLost, Assert.Single(host.Notices.Open));
    }

    [Fact]
    public void A_created_record_gives_every_plain_member_and_only_the_secrets_it_carries()
    {
        // A record created with an empty ApiKey yields only Name and Location. A created record
        // whose key is set adds an ApiKey detail last, with no values and the flag true, so the
        // secret itself is never kept.
        var keyless = Changes().Between(null, Lobby with { ApiKey = "" });
        var keyed = Changes().Between(null, Lobby);

        Assert.Equal(AuditChangeKind.Created, keyless.Kind);
        Assert.Equal(["Name", "Location"], keyless.Details.Select(detail => detail.Member));
        Assert.Equal(new AuditDetail("ApiKey", null, null, true), keyed.Details[^1]);
    }

    [Fact]
    public void A_deleted_record_gives_what_it_was_and_an_unchanged_one_nothing()
    {
        // A deleted record keeps each before-value and has null after-values. An equal copy counts
        // as Changed with no details, and comparing nothing with nothing throws.
        var deleted = Changes().Between(Lobby, null);
        var unchanged = Changes().Between(Lobby, Lobby with { });

        Assert.Equal(AuditChangeKind.Deleted, deleted.Kind);
        Assert.Equal(new AuditDetail("Name", new AuditValue(AuditValueKind.Text, "Lobby"), null), deleted.Details[0]);
        Assert.Equal((AuditChangeKind.Changed, 0), (unchanged.Kind, unchanged.Details.Count));
        Assert.Throws<ArgumentException>(() => Changes().Between(null, null));
    }

    [Fact]
    public void Members_neither_listed_nor_ignored_and_members_that_cannot_be_kept_are_named()
    {
        // Ports is listed here, but a list of ScreenPort cannot be kept as a value, matching
        // CanKeep at 777. Ignoring a member that is already listed throws.
        var changes = new AuditChanges<Screen>().Member("Name", screen => screen.Name).Member("Ports", screen => screen.Ports);

        Assert.Equal(["ApiKey", "Location"], changes.UnlistedMembers());
        Assert.Equal(["Ports"], changes.UnkeepableMembers());
        Assert.Throws<ArgumentException>(() => changes.Ignore("Name"));
    }

    [Fact]
    public void A_value_is_kept_as_what_it_is()
    {
        // Numbers are kept as decimals, and a DateTime of unspecified kind becomes a
        // DateTimeOffset at offset zero. NaN is kept as the text "NaN". An array becomes a list of
        // values. A record such as ScreenPort is refused, although FromOrText falls back to text
        // for it.
        Assert.Equal(new AuditValue(AuditValueKind.Number, 5m), AuditValue.From(5));
        Assert.Equal(new AuditValue(AuditValueKind.YesNo, true), AuditValue.From(true));
        Assert.Equal(AuditValueKind.Date, AuditValue.From(new DateOnly(2026, 12, 10)).Kind);
        Assert.Equal(AuditValueKind.Duration, AuditValue.From(TimeSpan.FromHours(1)).Kind);
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero), AuditValue.From(new DateTime(2026, 12, 10)).Value);
        Assert.Equal(new AuditValue(AuditValueKind.Text, "NaN"), AuditValue.From(double.NaN));
        Assert.Equal([AuditValue.From(1), AuditValue.From("two")], (IReadOnlyList<AuditValue>)AuditValue.From(new object[] { 1, "two" }).Value!);
        Assert.Throws<NotSupportedException>(() => AuditValue.From(new ScreenPort("hdmi", "key")));
        Assert.Equal(AuditValueKind.Text, AuditValue.FromOrText(new ScreenPort("hdmi", "key"))!.Kind);
        Assert.True(AuditValue.CanKeep(typeof(int[])));
        Assert.False(AuditValue.CanKeep(typeof(nint)));
        Assert.False(AuditValue.CanKeep(typeof(List<ScreenPort>)));
    }

    /// <summary>
    /// Throws on every append, so the test at 716 can see how the trail behaves when its store
    /// fails.
    /// </summary>
    private sealed class FailingAuditStore : IAuditStore
    {
        public Task AppendAsync(AuditRecord record, CancellationToken ct = default) => throw new IOException("The audit table is down.");
    }
}
