using Misadex.Application.Audit;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.TrashCan;

/// <summary>
/// Keeps a system's trash can to its <see cref="TrashCanRetentionPolicy"/>:
/// purges whatever has been in it longer than the policy's horizon from the
/// deletion.
/// </summary>
public sealed class TrashCanRetentionRun
{
    private readonly TrashCanRegistration registration;
    private readonly TrashCanRetentionPolicy whole;
    private readonly ITrashCanRetention retention;
    private readonly ITrashCanStore store;
    private readonly IAuditTrail auditTrail;
    private readonly IServiceProvider services;
    private readonly ILogger logger;
    private readonly TimeProvider time;

    /// <summary>
    /// The audit actor a pass's purges are recorded under.
    /// </summary>
    public const string Actor = "TrashCanRetention";

    /// <summary>
    /// The operation a pass's purges are recorded under.
    /// </summary>
    public const string Operation = "PurgeFromTrashCanByAge";

    public TrashCanRetentionRun(
        TrashCanRegistration registration,
        TrashCanRetentionPolicy whole,
        ITrashCanRetention retention,
        ITrashCanStore store,
        IAuditTrail auditTrail,
        IServiceProvider services,
        ILogger logger,
        TimeProvider time)
    {
        this.registration = registration;
        this.whole = whole;
        this.retention = retention;
        this.store = store;
        this.auditTrail = auditTrail;
        this.services = services;
        this.logger = logger;
        this.time = time;
    }

    /// <summary>
    /// One pass: purges every entry older than the horizon its records are
    /// kept for.
    /// </summary>
    public async Task<TrashCanRetentionResult> RunAsync(CancellationToken ct = default)
    {
        var now = time.GetUtcNow();

        // The shortest horizon anywhere bounds which entries can be due at all.
        var horizons = registration.Kinds.Values
            .Select(kind => (kind.Retention ?? whole).MaximumAge)
            .Append(whole.MaximumAge)
            .OfType<TimeSpan>()
            .ToList();
        // No horizon at all means everything is kept indefinitely. A null cutoff means even the
        // shortest horizon reaches back past DateTimeOffset.MinValue, so nothing can be due. With
        // horizons of 7 and 30 days at day 100, the listing asks for what was deleted before day
        // 93.
        if (horizons.Count == 0 || Cutoff(now, horizons.Min()) is not { } earliest)
        {
            return new TrashCanRetentionResult(0, 0);
        }

        var purged = 0;
        var failed = 0;
        foreach (var entry in await retention.ListDeletedBeforeAsync(earliest, ct))
        {
            // Cancellation is honoured only between entries. Each purge runs on
            // CancellationToken.None, so a started purge is not left without its audit.
            ct.ThrowIfCancellationRequested();
            // The listing is only a bound, so each entry is judged again by its own horizon, the
            // longest among its records. A 7-day record deleted with a 30-day one waits 30 days.
            if (KeptFor(entry) is not { } keptFor ||
                Cutoff(now, keptFor) is not { } cutoff ||
                entry.DeletedAt >= cutoff)
            {
                continue;
            }

            // Any failure but cancellation is counted and logged, and the pass goes on to the next
            // entry; cancellation ends the pass.
            try
            {
                if (await PurgeAsync(entry))
                {
                    purged++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                logger.LogError(
                    ex,
                    "{Record} could not be purged from the trash can by age; " +
                    "it is tried again next pass",
                    entry.Record);
            }
        }

        return new TrashCanRetentionResult(purged, failed);
    }

    /// <summary>
    /// Purges one entry, or <see langword="false"/> when it is no longer there
    /// to purge.
    /// </summary>
    private async Task<bool> PurgeAsync(TrashCanEntry entry)
    {
        // The contents are read first, as the documents are gone after the purge. An entry already
        // gone counts as neither purged nor failed.
        var contents = await store.ReadAsync(entry.Id, CancellationToken.None);
        if (contents is null || !await store.PurgeAsync(entry.Id, CancellationToken.None))
        {
            return false;
        }

        var actor = AuditActor.System(Actor);
        // Every record in the entry, the one deleted and those deleted with it, gets its own
        // Purged change under its own subject.
        foreach (var record in entry.With.Prepend(entry.Record))
        {
            await auditTrail.ChangedAsync(
                actor,
                Operation,
                TrashCanSubjects.OfRecord(record),
                new AuditChange(AuditChangeKind.Purged, []),
                CancellationToken.None);
        }

        await PurgedRecords.TellAsync(registration, services, logger, entry, contents.Documents);
        return true;
    }

    /// <summary>
    /// The moment before which a deletion is older than <paramref name="age"/>,
    /// or <see langword="null"/> when no deletion can be that old.
    /// </summary>
    private static DateTimeOffset? Cutoff(DateTimeOffset now, TimeSpan age) =>
        age < now - DateTimeOffset.MinValue ? now - age : null;

    /// <summary>
    /// How long an entry is kept: the longest horizon among its record and the
    /// records deleted with it, or <see langword="null"/> when any of them is
    /// kept indefinitely.
    /// </summary>
    private TimeSpan? KeptFor(TrashCanEntry entry)
    {
        // Starting from zero is sound because every horizon a policy holds is positive.
        var longest = TimeSpan.Zero;
        foreach (var record in entry.With.Prepend(entry.Record))
        {
            // A record whose kind is not registered falls back to the whole trash can's policy.
            if ((registration.KindNamed(record.Kind)?.Retention ?? whole).MaximumAge is not { } age)
            {
                return null;
            }
            longest = age > longest ? age : longest;
        }
        return longest;
    }
}
