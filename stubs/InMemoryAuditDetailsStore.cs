// Stands in for the host's table of audit details (IAuditDetailsStore), in memory.
// Used by the example and the tests.
using Misadex.Application.Audit;

namespace Misadex.Application.Stubs;

/// <summary>The before-and-after of changes, under the id of the record that names each.</summary>
public sealed class InMemoryAuditDetailsStore : IAuditDetailsStore
{
    private readonly Dictionary<Guid, (AuditSubject Subject, DateTimeOffset OccurredAt, IReadOnlyList<AuditDetail> Details)> kept = [];

    public Task AppendAsync(Guid recordId, AuditSubject subject, DateTimeOffset occurredAt,
        IReadOnlyList<AuditDetail> details, CancellationToken ct = default)
    {
        lock (kept) { kept[recordId] = (subject, occurredAt, [.. details]); }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuditDetail>> ReadAsync(Guid recordId, CancellationToken ct = default)
    {
        lock (kept)
        {
            return Task.FromResult(kept.TryGetValue(recordId, out var found) ? found.Details : []);
        }
    }

    public Task<int> RemoveOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default) =>
        Task.FromResult(Remove(each => each.OccurredAt < cutoff));

    public Task<int> EraseSubjectAsync(AuditSubject subject, CancellationToken ct = default) =>
        Task.FromResult(Remove(each => each.Subject == subject));

    private int Remove(Func<(AuditSubject Subject, DateTimeOffset OccurredAt, IReadOnlyList<AuditDetail> Details), bool> which)
    {
        lock (kept)
        {
            var gone = kept.Where(pair => which(pair.Value)).Select(pair => pair.Key).ToList();
            gone.ForEach(id => kept.Remove(id));
            return gone.Count;
        }
    }
}
