// Stands in for the host's audit table (IAuditStore, IAuditReader, IAuditRetention), in memory.
// Used by the example and the tests.
using Misadex.Application.Audit;

namespace Misadex.Application.Stubs;

/// <summary>The audit records, in the order they were written.</summary>
public sealed class InMemoryAuditStore : IAuditStore, IAuditReader, IAuditRetention
{
    private readonly List<AuditRecord> records = [];

    public IReadOnlyList<AuditRecord> Records
    {
        get { lock (records) { return [.. records]; } }
    }

    public Task AppendAsync(AuditRecord record, CancellationToken ct = default)
    {
        lock (records) { records.Add(record); }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuditRecord>> ReadNewestFirstAsync(int skip, int take, CancellationToken ct = default)
    {
        lock (records)
        {
            return Task.FromResult<IReadOnlyList<AuditRecord>>([.. Enumerable.Reverse(records).Skip(skip).Take(take)]);
        }
    }

    public Task<int> RemoveOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        lock (records) { return Task.FromResult(records.RemoveAll(record => record.OccurredAt < cutoff)); }
    }
}
