namespace Misadex.Application.Audit;

/// <summary>
/// Applies one retention horizon to the record, on whatever schedule the
/// host decides: a timer, a batch at start-up, an operator asking for it.
/// Without a horizon nothing is removed.
/// </summary>
public sealed class AuditRetentionRun(IAuditRetention retention, AuditRetentionPolicy policy, TimeProvider time)
{
    public Task<int> RunAsync(CancellationToken ct = default) => policy.MaximumAge is { } age
        ? retention.RemoveOlderThanAsync(time.GetUtcNow() - age, ct)
        : Task.FromResult(0);
}
