// Stands in for the host's live tables and its trash can (ITrashCanStore, ITrashCanRetention), in memory.
// Used by the example and the tests.
using System.Collections;
using System.Globalization;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;

namespace Misadex.Application.Stubs;

/// <summary>
/// The live records, by their reference, and the trash can's entries: a deletion moves a record and the
/// records named with it out of the live ones into one entry, and a restore puts the restorable ones back.
/// </summary>
public sealed class InMemoryTrashCanStore(TrashCanRegistration registration) : ITrashCanStore, ITrashCanRetention
{
    private readonly Dictionary<TrashCanReference, object> live = [];
    private readonly Dictionary<string, TrashCanContents> entries = [];
    private int lastEntry;

    /// <summary>Puts a live record in, under its kind's name and <paramref name="id"/>.</summary>
    public TrashCanReference Put<TRecord>(string id, TRecord record) where TRecord : class
    {
        var reference = new TrashCanReference(KindName(typeof(TRecord)), id);
        lock (live) { live[reference] = record; }
        return reference;
    }

    /// <summary>The live record under <paramref name="reference"/>, none where there is none.</summary>
    public object? Find(TrashCanReference reference)
    {
        lock (live) { return live.GetValueOrDefault(reference); }
    }

    public Task<SaveOutcome> MoveAsync(TrashCanMove move, CancellationToken ct = default)
    {
        var deletion = move.Deletion;
        var record = new TrashCanReference(KindName(deletion.RecordType), deletion.Id);
        lock (live)
        {
            if (!live.ContainsKey(record))
            {
                return Task.FromResult(SaveOutcome.Gone);
            }

            var with = deletion.WithRecords
                .SelectMany(each => each.Ids.Select(id => new TrashCanReference(KindName(each.RecordType), id)))
                .Where(live.ContainsKey)
                .ToList();
            var documents = with.Prepend(record).Select(reference =>
            {
                var value = live[reference];
                live.Remove(reference);
                return new DeletedDocument(reference, value, null, false, [.. Fields("", value)]);
            }).ToList();
            var entry = new TrashCanEntry((++lastEntry).ToString(CultureInfo.InvariantCulture), record, deletion.Title,
                move.DeletedBy, move.DeletedAt, deletion.BelongsTo!, with);
            entries.Add(entry.Id, new TrashCanContents(entry, documents));
        }
        return Task.FromResult(SaveOutcome.Saved);
    }

    public Task<IReadOnlyList<TrashCanEntry>> ListAsync(TrashCanQuery query, CancellationToken ct = default)
    {
        lock (live)
        {
            return Task.FromResult<IReadOnlyList<TrashCanEntry>>([.. entries.Values.Select(contents => contents.Entry)
                .Where(entry => (query.Kind is null || entry.Record.Kind == query.Kind)
                    && (query.BelongsTo is null || entry.BelongsTo == query.BelongsTo))]);
        }
    }

    public Task<TrashCanEntry?> FindAsync(string entryId, CancellationToken ct = default)
    {
        lock (live) { return Task.FromResult(entries.GetValueOrDefault(entryId)?.Entry); }
    }

    public Task<TrashCanContents?> ReadAsync(string entryId, CancellationToken ct = default)
    {
        lock (live)
        {
            return Task.FromResult(entries.GetValueOrDefault(entryId) is { } contents
                ? contents with { Documents = [.. contents.Documents.Select(document => document with { IdTaken = live.ContainsKey(document.Record) })] }
                : null);
        }
    }

    public Task<TrashCanRestoreResult> RestoreAsync(string entryId, CancellationToken ct = default)
    {
        lock (live)
        {
            if (!entries.TryGetValue(entryId, out var contents))
            {
                return Task.FromResult(TrashCanRestoreResult.Gone);
            }

            var restorable = contents.Documents
                .Where(document => registration.KindNamed(document.Record.Kind)?.Keeping is TrashCanKeeping.Restorable)
                .ToList();
            if (restorable.FirstOrDefault(document => live.ContainsKey(document.Record)) is { } taken)
            {
                return Task.FromResult(TrashCanRestoreResult.IdTakenBy(taken.Record));
            }

            restorable.ForEach(document => live.Add(document.Record, document.Value!));
            entries.Remove(entryId);
            return Task.FromResult(TrashCanRestoreResult.Restored);
        }
    }

    public Task<bool> PurgeAsync(string entryId, CancellationToken ct = default)
    {
        lock (live) { return Task.FromResult(entries.Remove(entryId)); }
    }

    public Task<IReadOnlyList<TrashCanEntry>> ListDeletedBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        lock (live)
        {
            return Task.FromResult<IReadOnlyList<TrashCanEntry>>(
                [.. entries.Values.Select(contents => contents.Entry).Where(entry => entry.DeletedAt < cutoff)]);
        }
    }

    private string KindName(Type recordType) =>
        registration.KindOf(recordType)?.Name
            ?? throw new InvalidOperationException("The trash can has no kind for " + recordType.Name + ".");

    /// <summary>A value's fields, by path - <c>Name</c>, <c>Owner.Name</c>, <c>Tags[1]</c> - each as text.</summary>
    private static IEnumerable<DeletedField> Fields(string path, object? value) => value switch
    {
        null or string or ValueType => [new DeletedField(path, Convert.ToString(value, CultureInfo.InvariantCulture))],
        IEnumerable items => items.Cast<object?>().SelectMany((item, at) => Fields($"{path}[{at}]", item)),
        _ => value.GetType().GetProperties().SelectMany(property =>
            Fields(path.Length == 0 ? property.Name : path + "." + property.Name, property.GetValue(value))),
    };
}
