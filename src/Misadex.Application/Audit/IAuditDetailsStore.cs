namespace Misadex.Application.Audit;

/// <summary>Stores what an audit entry's fields were before and after.</summary>
public interface IAuditDetailsStore
{
    /// <summary>Writes an entry's details against the record it belongs to.</summary>
    Task AppendAsync(Guid recordId, AuditSubject subject, DateTimeOffset occurredAt,
        IReadOnlyList<AuditDetail> details, CancellationToken ct = default);

    /// <summary>The details kept for one record.</summary>
    Task<IReadOnlyList<AuditDetail>> ReadAsync(Guid recordId, CancellationToken ct = default);

    /// <summary>Removes every entry's details that happened before <paramref name="cutoff"/>, and
    /// returns how many were removed.</summary>
    Task<int> RemoveOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default);

    /// <summary>Removes what is kept about one subject: every <i>details</i> of every entry about it
    /// — the before-and-after a change to them recorded — and returns how many were removed.</summary>
    Task<int> EraseSubjectAsync(AuditSubject subject, CancellationToken ct = default);
}
