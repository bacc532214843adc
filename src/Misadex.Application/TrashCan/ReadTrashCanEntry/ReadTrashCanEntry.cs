/*
 * Reads one trash can entry by id for the current user and returns it with what may be done about
 * it. A TrashCanJudge decides whether the user may restore the entry. The read goes ahead only if
 * the user may restore it or holds the browse-all permission; otherwise the refusal is written to
 * the audit trail. The view returned carries the judged contents, any obstacles, and whether the
 * user may purge and restore.
 */
using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.TrashCan.ReadTrashCanEntry;

/// <summary>A use-case: reads one entry in the trash can, with what it amounts to.</summary>
[AuditedRead("Discloses a deleted record's values")]
public sealed class ReadTrashCanEntry(TrashCanRegistration registration,
    ICurrentUser currentUser,
    ITrashCanStore store,
    IAuditTrail auditTrail,
    IServiceProvider services)
{
    private const string Operation = nameof(ReadTrashCanEntry);

    public async Task<Result<TrashCanEntryView>> ExecuteAsync(ReadTrashCanEntryInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.EntryId);

        // A missing entry is reported as gone before any permission is checked.
        var contents = await store.ReadAsync(input.EntryId, cancellationToken);
        if (contents is null)
        {
            return Result<TrashCanEntryView>.Failure(TrashCanFailures.EntryGoneError(input.EntryId));
        }

        var subject = TrashCanSubjects.OfRecord(contents.Entry.Record);
        var judge = new TrashCanJudge(registration, currentUser, services);
        var mayRestore = await judge.MayRestoreAsync(contents.Entry, cancellationToken);
        // The restore right alone is enough to read; browse-all is the fallback for users without
        // it.
        if (!mayRestore && !currentUser.HasPermission(registration.BrowseAll))
        {
            // No restore grant, and the whole-trash-can grant missing: the user has no business
            // reading the entry at all.
            var error = ResultError.Unauthorized(registration.NotPermittedCode,
                "The current user may not see this entry in the trash can.");
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<TrashCanEntryView>.Failure(error);
        }

        // Obstacles are only worked out for a user who may restore; a browse-all reader gets an
        // empty list.
        var obstacles = mayRestore
            ? await judge.ObstaclesAsync(contents, cancellationToken)
            : [];
        // Allowed and refused reads each leave one audit record; a gone entry leaves none.
        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<TrashCanEntryView>.Success(new TrashCanEntryView(
            judge.AsSeen(contents),
            obstacles,
            currentUser.HasPermission(registration.Purge),
            mayRestore));
    }
}
