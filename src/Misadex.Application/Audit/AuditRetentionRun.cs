namespace Misadex.Application.Audit;

/// <summary>
/// Applies one retention horizon to the record, on whatever schedule the
/// host decides: a timer, a batch at start-up, an operator asking for it.
/// Without a horizon nothing is removed. Given the details store, the details
/// of the removed entries go with them, at the same cut.
/// </summary>
public sealed class AuditRetentionRun(IAuditRetention retention, AuditRetentionPolicy policy, TimeProvider time,
    IAuditDetailsStore? details = null)
{
    /// <summary>
    /// No maximum age: neither store is touched and zero is reported. Otherwise the cutoff is now
    /// minus that age.
    /// </summary>
    public Task<int> RunAsync(CancellationToken ct = default) => policy.MaximumAge is { } age
        ? RemoveOlderThanAsync(time.GetUtcNow() - age, ct)
        : Task.FromResult(0);

    private async Task<int> RemoveOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct)
    {
        // Details go first, at the same cutoff; the count returned is the entries' alone.
        if (details is not null)
            await details.RemoveOlderThanAsync(cutoff, ct);
        return await retention.RemoveOlderThanAsync(cutoff, ct);
    }
}
