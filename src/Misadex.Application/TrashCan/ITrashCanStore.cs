using Misadex.Application.Persistence;

namespace Misadex.Application.TrashCan;

/// <summary>Where whatever is in the trash can is stored.</summary>
public interface ITrashCanStore
{
    /// <summary>Moves what <paramref name="move"/> names into the trash can.</summary>
    Task<SaveOutcome> MoveAsync(TrashCanMove move, CancellationToken ct = default);

    /// <summary>What the trash can holds, as <paramref name="query"/> selects it.</summary>
    Task<IReadOnlyList<TrashCanEntry>> ListAsync(TrashCanQuery query, CancellationToken ct = default);

    /// <summary><paramref name="entryId"/>'s entry, without reading what it held.
    /// <see langword="null"/> when there is no such entry.</summary>
    Task<TrashCanEntry?> FindAsync(string entryId, CancellationToken ct = default);

    /// <summary>Reads back <paramref name="entryId"/>'s entry as it stood when it was moved.
    /// <see langword="null"/> when there is no such entry.</summary>
    Task<TrashCanContents?> ReadAsync(string entryId, CancellationToken ct = default);

    /// <summary>Restores <paramref name="entryId"/>'s entry's whole set, or none of it:
    /// <see cref="TrashCanRestoreOutcome.Gone"/> when there is nothing to restore,
    /// <see cref="TrashCanRestoreOutcome.IdTaken"/> when one of the set's values is already in its
    /// own place.</summary>
    Task<TrashCanRestoreResult> RestoreAsync(string entryId, CancellationToken ct = default);

    /// <summary>Removes <paramref name="entryId"/>'s entry for good. <see langword="false"/> when there
    /// is no such entry.</summary>
    Task<bool> PurgeAsync(string entryId, CancellationToken ct = default);
}
