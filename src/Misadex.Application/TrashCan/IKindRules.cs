using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.TrashCan;

/// <summary>One kind of value's rules for the trash can: what stands in the way of removing it, who
/// may restore it, and what to do once it has been restored or purged.</summary>
internal interface IKindRules
{
    /// <summary>What stands in the way of removing these contents. When there is none, nothing is in
    /// the way.</summary>
    Task<IReadOnlyList<ResultError>> FindObstaclesAsync(TrashCanContents contents, CancellationToken ct);

    /// <summary>Whether the user may restore an entry that is not their own.</summary>
    Task<bool> MayRestoreOthersAsync(TrashCanEntry entry, ICurrentUser user, CancellationToken ct);

    /// <summary>Done once a restore has gone through.</summary>
    Task AfterRestoredAsync(TrashCanContents contents, CancellationToken ct);

    /// <summary>Done once the entry has been purged; <paramref name="purged"/> is what was removed.</summary>
    Task AfterPurgedAsync(TrashCanEntry entry, object purged, CancellationToken ct);
}
