using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.TrashCan.PurgeFromTrashCan;

/// <summary>The input of <see cref="PurgeFromTrashCan"/>: the entry, by its id.</summary>
/// <param name="EntryId">The entry's id, its trash can ref.</param>
public sealed record PurgeFromTrashCanInput(string EntryId);

/// <summary>A use-case: takes an entry out of the trash can, the records it holds going too.</summary>
public sealed class PurgeFromTrashCan(TrashCanRegistration registration,
    ICurrentUser currentUser,
    ITrashCanStore store,
    IAuditTrail auditTrail,
    IServiceProvider services,
    ILogger<PurgeFromTrashCan> logger)
{
    private const string Operation = nameof(PurgeFromTrashCan);

    public async Task<Result> ExecuteAsync(PurgeFromTrashCanInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.EntryId);

        // A missing entry fails before the permission check and writes no audit record.
        var entry = await store.FindAsync(input.EntryId, cancellationToken);
        if (entry is null)
        {
            return Result.Failure(TrashCanFailures.EntryGoneError(input.EntryId));
        }

        // Taken before the permission check so that a refusal is audited against the deleted
        // record.
        var subject = TrashCanSubjects.OfRecord(entry.Record);
        if (!currentUser.HasPermission(registration.Purge))
        {
            var error = ResultError.Unauthorized(registration.NotPermittedCode,
                "The current user may not purge entries from the trash can.");
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result.Failure(error);
        }

        // Read before the entry leaves; read afterwards it would be lost with the entry.
        var contents = await store.ReadAsync(input.EntryId, cancellationToken);
        // A false from PurgeAsync means the entry was already purged by someone else, and is
        // reported the same way as a missing entry.
        if (contents is null || !await store.PurgeAsync(input.EntryId, cancellationToken))
        {
            // Purged between the find and the purge: the entry the caller meant is the one gone.
            var error = TrashCanFailures.EntryGoneError(input.EntryId);
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result.Failure(error);
        }

        // The main record first, then the records that went with it; each one gets its own purged
        // record in the audit trail.
        foreach (var reference in entry.With.Prepend(entry.Record))
        {
            // CancellationToken.None: once the purge has happened, the audit records are written
            // even if the caller cancels.
            await auditTrail.ChangedAsync(Operation, TrashCanSubjects.OfRecord(reference),
                new AuditChange(AuditChangeKind.Purged, []), CancellationToken.None);
        }
        // Uses the documents read before the purge, because the store no longer has them.
        await PurgedRecords.TellAsync(registration, services, logger, entry, contents.Documents);

        return Result.Success();
    }
}
