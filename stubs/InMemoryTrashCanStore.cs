// Stands in for the host's live tables and its trash can (ITrashCanStore, ITrashCanRetention), in memory.
// Used by the example and the tests.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;

namespace Misadex.Application.Stubs;

/// <summary>
/// The live records, by their reference, and the trash can's entries: a deletion moves a record and the
/// records named with it out of the live ones into one entry, save those of a kind not kept, and a restore puts
/// the restorable ones back, less the fields their kind drops.
/// </summary>
public sealed class InMemoryTrashCanStore(TrashCanRegistration registration) : ITrashCanStore, ITrashCanRetention
{
    private static readonly JsonSerializerOptions Documents = new() { PropertyNamingPolicy = new MemberNaming() };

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
            documents.RemoveAll(document => registration.KindNamed(document.Record.Kind)?.Keeping is TrashCanKeeping.NotKept);
            if (documents.Count > 0)
            {
                var entry = new TrashCanEntry((++lastEntry).ToString(CultureInfo.InvariantCulture), record, deletion.Title,
                    move.DeletedBy, move.DeletedAt, deletion.BelongsTo!,
                    [.. with.Where(reference => documents.Any(document => document.Record == reference))]);
                entries.Add(entry.Id, new TrashCanContents(entry, documents));
            }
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

            restorable.ForEach(document => live.Add(document.Record, Restored(document)));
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

    /// <summary>The document's value as it comes back: a copy, each of its kind's dropped fields at its default.</summary>
    private object Restored(DeletedDocument document)
    {
        var dropped = registration.KindNamed(document.Record.Kind)!.DroppedFields;
        if (dropped.Count == 0)
        {
            return document.Value!;
        }

        var type = document.Value!.GetType();
        var node = JsonSerializer.SerializeToNode(document.Value, type, Documents);
        foreach (var field in dropped)
        {
            Drop(node, field.Split('.'));
        }
        return node.Deserialize(type, Documents)!;
    }

    /// <summary>Leaves the member at the end of <paramref name="path"/> out, in each item of a collection on the way.</summary>
    private static void Drop(JsonNode? node, string[] path)
    {
        switch (node)
        {
            case JsonArray items:
                foreach (var item in items)
                {
                    Drop(item, path);
                }
                break;
            case JsonObject members when path.Length == 1:
                members.Remove(path[0]);
                break;
            case JsonObject members:
                Drop(members[path[0]], path[1..]);
                break;
        }
    }

    /// <summary>A member's name in a path: its own, with its first letter in lower case.</summary>
    private static string Member(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    private sealed class MemberNaming : JsonNamingPolicy
    {
        public override string ConvertName(string name) => Member(name);
    }

    /// <summary>A value's fields, by path - <c>name</c>, <c>owner.name</c>, <c>tags[1]</c> - each as text.</summary>
    private static IEnumerable<DeletedField> Fields(string path, object? value) => value switch
    {
        null or string or ValueType => [new DeletedField(path, Convert.ToString(value, CultureInfo.InvariantCulture))],
        IEnumerable items => items.Cast<object?>().SelectMany((item, at) => Fields($"{path}[{at}]", item)),
        _ => value.GetType().GetProperties().SelectMany(property =>
            Fields(path.Length == 0 ? Member(property.Name) : path + "." + Member(property.Name), property.GetValue(value))),
    };
}
