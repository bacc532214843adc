namespace Misadex.Application.Audit;

/// <summary>Removes audit entries older than a cut, by each one's own time. Kept apart from
/// <see cref="IAuditStore"/>, because contributing an entry and retiring entries are not the same
/// duty.</summary>
public interface IAuditRetention
{
    /// <summary>Removes every entry that happened before <paramref name="cutoff"/>, and returns how many
    /// were removed.</summary>
    Task<int> RemoveOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}
