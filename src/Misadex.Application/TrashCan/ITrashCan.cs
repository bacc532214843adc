using Misadex.Application.Audit;
using Misadex.Application.Persistence;

namespace Misadex.Application.TrashCan;

/// <summary>The trash can as a whole: deleting is a move into it, never a database delete.</summary>
public interface ITrashCan
{
    /// <summary>Deletes what <paramref name="deletion"/> names, on behalf of no one in particular.</summary>
    Task<SaveOutcome> DeleteAsync(TrashCanDeletion deletion, CancellationToken ct = default);

    /// <summary>Deletes what <paramref name="deletion"/> names, <b>on behalf of
    /// <paramref name="actor"/></b>.</summary>
    Task<SaveOutcome> DeleteAsync(AuditActor actor, TrashCanDeletion deletion, CancellationToken ct = default);
}
