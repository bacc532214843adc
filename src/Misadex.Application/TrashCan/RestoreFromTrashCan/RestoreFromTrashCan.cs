using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.TrashCan.RestoreFromTrashCan;

/// <summary>
/// The framework's own command: brings a record back to life as it was,
/// identifier and all.
/// </summary>
/// <remarks>
/// No framework-level catalogue entry - a refusal is 403 carrying the
/// registration's <see cref="TrashCanRegistration.NotPermittedCode"/> or one of
/// the framework-owned <c>TrashCan.*</c> business errors, each
/// deployment-localisable. Success is 200 with the record's reference.
/// </remarks>
public sealed class RestoreFromTrashCan
{
    private readonly TrashCanRegistration registration;
    private readonly ICurrentUser currentUser;
    private readonly ITrashCanStore store;
    private readonly IAuditTrail auditTrail;
    private readonly IServiceProvider services;
    private readonly ILogger<RestoreFromTrashCan> logger;

    private const string Operation = nameof(RestoreFromTrashCan);

    public RestoreFromTrashCan(
        TrashCanRegistration registration,
        ICurrentUser currentUser,
        ITrashCanStore store,
        IAuditTrail auditTrail,
        IServiceProvider services,
        ILogger<RestoreFromTrashCan> logger)
    {
        this.registration = registration;
        this.currentUser = currentUser;
        this.store = store;
        this.auditTrail = auditTrail;
        this.services = services;
        this.logger = logger;
    }

    /// <summary>
    /// The steps run in a fixed order: read, permission, obstacles, restore, audit, the kind's
    /// rebuild, then the purged documents. Throws for a null input or a blank entry id.
    /// </summary>
    public async Task<Result<TrashCanReference>> ExecuteAsync(
        RestoreFromTrashCanInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.EntryId);

        var contents = await store.ReadAsync(input.EntryId, cancellationToken);
        // This refusal is returned without an audit record; the later ones all go through
        // RefusedAsync.
        if (contents is null)
        {
            // Not there to be gone from: the same name as one already out.
            return Result<TrashCanReference>.Failure(
                TrashCanFailures.EntryGoneError(input.EntryId));
        }

        var record = contents.Entry.Record;
        var subject = TrashCanSubjects.OfRecord(record);
        var judge = new TrashCanJudge(registration, currentUser, services);

        // Permissions first: a caller without the right learns nothing of what
        // keeps the record from standing again.
        if (!await judge.MayRestoreAsync(contents.Entry, cancellationToken))
        {
            var error = ResultError.Unauthorized(
                registration.NotPermittedCode,
                "The current user may not restore this entry from the trash can.");
            return await RefusedAsync(subject, error, cancellationToken);
        }

        // Whatever keeps the record from standing again refuses the restore;
        // the first obstacle is the one named.
        var obstacles = await judge.ObstaclesAsync(contents, cancellationToken);
        // Only the first obstacle reaches the caller and the audit trail.
        if (obstacles.Count > 0)
        {
            return await RefusedAsync(subject, obstacles[0], cancellationToken);
        }

        // The entry was read above, so by now the store may find it gone or its id taken.
        var restored = await store.RestoreAsync(input.EntryId, cancellationToken);
        switch (restored.Outcome)
        {
            case TrashCanRestoreOutcome.Gone:
                // Another process took the entry first.
                return await RefusedAsync(
                    subject,
                    TrashCanFailures.EntryGoneError(input.EntryId),
                    cancellationToken);
            // Where the store names no holder, the restored record's own reference is named.
            case TrashCanRestoreOutcome.IdTaken:
                return await RefusedAsync(
                    subject,
                    TrashCanFailures.IdTakenError(restored.Taken ?? record),
                    cancellationToken);
        }

        // Restoring is the deletion's opposite, so it is written as exactly
        // what it undid.
        foreach (var document in contents.Documents)
        {
            // The documents are those read before the restore. A document whose kind is
            // unregistered or not restorable is written as purged.
            var kind = IsUndeleted(document)
                ? AuditChangeKind.Restored
                : AuditChangeKind.Purged;
            await auditTrail.ChangedAsync(
                Operation,
                TrashCanSubjects.OfRecord(document.Record),
                new AuditChange(kind, []),
                cancellationToken);
        }
        await TellTheKindAsync(contents, cancellationToken);

        // Documents whose records are not brought back leave the trash can
        // with the entry, so they are told as purged.
        await PurgedRecords.TellAsync(
            registration, services, logger, contents.Entry,
            contents.Documents.Where(document => !IsUndeleted(document)));

        return Result<TrashCanReference>.Success(record);
    }

    private async Task<Result<TrashCanReference>> RefusedAsync(
        AuditSubject subject,
        ResultError error,
        CancellationToken cancellationToken)
    {
        // Every refusal that reaches here is written to the audit trail under its error code
        // before it is returned.
        await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result<TrashCanReference>.Failure(error);
    }

    /// <summary>
    /// Lets the entry's own kind rebuild what it keeps around its record once
    /// the record is back.
    /// </summary>
    /// <remarks>
    /// Strictly after the rows are back, and before the documents not brought
    /// back are told as purged.
    /// </remarks>
    private async Task TellTheKindAsync(
        TrashCanContents contents, CancellationToken cancellationToken)
    {
        // An unregistered kind, or one without rules, has nothing to rebuild.
        if (registration.KindNamed(contents.Entry.Record.Kind) is not { } kind ||
            KindRules.For(kind, services) is not { } rules)
        {
            return;
        }

        // Failures are logged, not returned, so the caller still gets success. Cancellation is let
        // through, so ExecuteAsync can throw after the records are already back.
        try
        {
            await rules.AfterRestoredAsync(contents, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The record is back; what the kind rebuilds afterwards is not, and
            // the entry is gone already either way.
            logger.LogError(
                ex,
                "{Record} was restored from the trash can, but its kind's " +
                "AfterRestoredAsync failed; what it rebuilds is not rebuilt",
                contents.Entry.Record);
        }
    }

    /// <summary>
    /// Whether the document's record is brought back, as opposed to going on
    /// standing where it already does.
    /// </summary>
    private bool IsUndeleted(DeletedDocument document) =>
        registration.KindNamed(document.Record.Kind)?.Keeping is TrashCanKeeping.Restorable;
}
