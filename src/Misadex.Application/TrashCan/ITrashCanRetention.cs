namespace Misadex.Application.TrashCan;

/// <summary>Lists the trash can's own rows whose deletion is older than a cut, as the input to a
/// purge.</summary>
public interface ITrashCanRetention
{
    /// <summary>Every entry whose deletion happened before <paramref name="cutoff"/>, by the timestamp
    /// the move itself recorded: never the caller's clock.</summary>
    Task<IReadOnlyList<TrashCanEntry>> ListDeletedBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}
