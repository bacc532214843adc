using Misadex.Application.Audit;

namespace Misadex.Application.TrashCan;

/// <summary>
/// What's needed to delete one record from the people's eyes: which record, which id, what to show
/// instead; which record it belongs to, if any; and which records of other kinds go with it.
/// </summary>
public sealed class TrashCanDeletion
{
    /// <summary>
    /// Kinds keep the order in which they were first named.
    /// </summary>
    private readonly List<(Type RecordType, IReadOnlyList<string> Ids)> with = [];

    private TrashCanDeletion(Type recordType, string id, string title, long? version)
    {
        RecordType = recordType;
        Id = id;
        Title = title;
        Version = version;
    }

    /// <summary>What was deleted; the kind is found from it.</summary>
    public Type RecordType { get; }

    public string Id { get; }

    /// <summary>
    /// What people see when the record is not there any more. A description of what was deleted reads
    /// better than its id.
    /// </summary>
    public string Title { get; }

    /// <summary>The record's version when it was deleted, if known.</summary>
    public long? Version { get; }

    /// <summary>The record it belongs to, if any (<see cref="BelongingTo"/>).</summary>
    public TrashCanReference? BelongsTo { get; private set; }

    /// <summary>
    /// Records of other kinds deleted along with this one, by their type; each id is named once, and
    /// the record itself is never among them.
    /// </summary>
    public IReadOnlyList<(Type RecordType, IReadOnlyList<string> Ids)> WithRecords => with;

    /// <summary>A deletion of the record with the given id; the title is trimmed.</summary>
    public static TrashCanDeletion Of<TRecord>(string id, string title, long? version = null) where TRecord : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        return new TrashCanDeletion(typeof(TRecord), id, title.Trim(), version);
    }

    /// <summary>Names the record it belongs to.</summary>
    public TrashCanDeletion BelongingTo(string kind, string id)
    {
        // Calling it again replaces the earlier reference.
        BelongsTo = new TrashCanReference(kind, id);
        return this;
    }

    /// <summary>
    /// Adds records of <typeparamref name="TRecord"/> to be deleted along with this one (<see
    /// cref="WithRecords"/>). The record itself and ids already named are skipped; naming the same
    /// kind again adds to what was named.
    /// </summary>
    public TrashCanDeletion With<TRecord>(IEnumerable<string> ids) where TRecord : class
    {
        ArgumentNullException.ThrowIfNull(ids);

        var at = with.FindIndex(each => each.RecordType == typeof(TRecord));
        // A copy, so the stored list is swapped after the loop rather than changed in place.
        var together = at < 0 ? [] : with[at].Ids.ToList();

        foreach (var id in ids)
        {
            // Nothing is stored until the loop ends, so an invalid id leaves the deletion as it
            // was before this call.
            ArgumentException.ThrowIfNullOrWhiteSpace(id);

            // Neither the record itself nor an id already named.
            if ((typeof(TRecord) != RecordType || id != Id) && !together.Contains(id, StringComparer.Ordinal))
            {
                together.Add(id);
            }
        }

        // A kind already named is always rewritten. A new kind is added only with at least one id,
        // so no listed kind has an empty id list.
        if (at >= 0)
        {
            with[at] = (typeof(TRecord), together);
        }
        else if (together.Count > 0)
        {
            with.Add((typeof(TRecord), together));
        }

        return this;
    }
}

/// <summary>A record the trash can holds.</summary>
public sealed record TrashCanEntry(
    string Id,
    TrashCanReference Record,
    string Title,
    AuditActor DeletedBy,
    DateTimeOffset DeletedAt,
    TrashCanReference BelongsTo,
    IReadOnlyList<TrashCanReference> With);
