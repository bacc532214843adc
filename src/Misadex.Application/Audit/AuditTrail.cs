using Misadex.Application.Notices;
using Misadex.Application.Security;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.Audit;

/// <summary>
/// The one door through which a person's own motions leave a trace. Who the
/// trace is attributed to — acting as whom — and the clock are read from the
/// context rather than passed in: a trail that asks each caller to remember to
/// say the name of the person acting is a trail that loses names.
///
/// Writing is best-effort by design: a record that could not be written must
/// never roll back the operation it describes — the loss of a record is
/// itself security relevant, so it is both logged and raised as an
/// <see cref="OperationalNotice"/>.
/// </summary>
public sealed class AuditTrail(ICurrentUser currentUser, IAuditStore store, TimeProvider time,
    ILogger<AuditTrail> logger, IOperationalNotices? notices = null,
    IAuditDetailsStore? details = null) : IAuditTrail
{
    /// <summary>
    /// Raised on every failed record write and resolved on every successful one.
    /// </summary>
    public static readonly OperationalNotice RecordLost = new(
        nameof(AuditTrail),
        "An audit record could not be written",
        Priority: NoticePriority.High);


    /// <summary>
    /// Kept apart from RecordLost: a record can be written while its details are lost.
    /// </summary>
    public static readonly OperationalNotice DetailsLost = new(
        nameof(AuditTrail),
        "The details of an audit record could not be kept",
        Priority: NoticePriority.High);

    public Task ChangedAsync(string operation, AuditSubject subject, AuditChange change,
        CancellationToken ct = default) => ChangedAsync(CurrentPerson(), operation, subject, change, ct);

    /// <summary>
    /// What was stored, with the kind of change, under the person's own name.
    /// The details of the change are kept only where a details store is
    /// present and the change carries any.
    /// </summary>
    public async Task ChangedAsync(AuditActor actor, string operation, AuditSubject subject, AuditChange change,
        CancellationToken ct = default)
    {
        // Checked before anything is built, so a null change throws to the caller rather than
        // being swallowed as a lost record.
        ArgumentNullException.ThrowIfNull(change);

        // The record gets its own identifier so that its details can be kept
        // under it.
        var record = BuildRecord(actor, operation, subject, AuditOutcome.Performed, null) with
        {
            Change = change.Kind,
            Id = Guid.CreateVersion7(time.GetUtcNow()),
        };

        // Details are written only once the record itself was written: they are kept under its Id,
        // and details for a lost record would name nothing.
        if (await WriteAsync(record, ct) && details is not null && change.Details.Count > 0)
            await WriteDetailsAsync(record, change.Details, ct);
    }

    /// <summary>
    /// Performed, with the person's reason for doing it.
    /// </summary>
    public async Task PerformedAsync(string operation, AuditSubject subject, string reason,
        CancellationToken ct = default)
    {
        // Unlike the interface default, which drops the reason, this overload requires one and
        // records it.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // BuildRecord always leaves Reason null; it is set here.
        var record = BuildRecord(CurrentPerson(), operation, subject, AuditOutcome.Performed, null) with
        {
            Reason = reason,
        };

        await WriteAsync(record, ct);
    }

    /// <summary>
    /// The actor is read from the current user, never passed in.
    /// </summary>
    public async Task PerformedAsync(string operation, AuditSubject subject, CancellationToken ct = default) =>
        await PerformedAsync(CurrentPerson(), operation, subject, ct);

    public async Task RefusedAsync(string operation, AuditSubject subject, string outcomeCode,
        CancellationToken ct = default) =>
        await RefusedAsync(CurrentPerson(), operation, subject, outcomeCode, ct);

    public async Task PerformedAsync(AuditActor actor, string operation, AuditSubject subject,
        CancellationToken ct = default)
    {
        var record = BuildRecord(actor, operation, subject, AuditOutcome.Performed, null);

        await WriteAsync(record, ct);
    }

    /// <summary>
    /// The outcome code is deliberately not free text: a security officer must
    /// be able to ask the record how many times a given check refused.
    /// </summary>
    public async Task RefusedAsync(AuditActor actor, string operation, AuditSubject subject, string outcomeCode,
        CancellationToken ct = default)
    {
        // Only refusals carry an outcome code; performed records leave it null.
        ArgumentException.ThrowIfNullOrWhiteSpace(outcomeCode);

        var record = BuildRecord(actor, operation, subject, AuditOutcome.Refused, outcomeCode);

        await WriteAsync(record, ct);
    }

    /// <summary>
    /// Who is acting — and who, on whose say-so — in the terms the record keeps.
    /// </summary>
    private AuditActor CurrentPerson() => AuditActor.Person(
        currentUser.ActingIdentity, currentUser.EffectiveIdentity, currentUser.ActingName, currentUser.EffectiveName);

    /// <summary>
    /// These checks throw to the caller. Only store failures are swallowed, so a malformed call is
    /// never silently unrecorded.
    /// </summary>
    private AuditRecord BuildRecord(AuditActor actor, string operation, AuditSubject subject, AuditOutcome outcome,
        string? outcomeCode)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject.Kind);

        // OccurredAt is read from the clock when the record is built, not when it is stored.
        return new AuditRecord(actor, time.GetUtcNow(), operation, subject, outcome, outcomeCode, null);
    }

    /// <summary>
    /// The details of a change, under the same identifier and clock as the
    /// record that names it. Best-effort, like the record itself: a change kept
    /// without its details is still a change kept, and the loss is raised the
    /// same way.
    /// </summary>
    private async Task WriteDetailsAsync(AuditRecord record, IReadOnlyList<AuditDetail> changes,
        CancellationToken ct)
    {
        try
        {
            // Only ChangedAsync calls this, after giving the record an Id and checking that a
            // details store is present.
            await details!.AppendAsync(record.Id!.Value, record.Subject, record.OccurredAt, changes, ct);
            notices?.Resolve(DetailsLost, "The details of audit records are kept again.");
        }
        catch (Exception exception)
        {
            // The details are not logged: a captured value may be an identifier.
            logger.LogError(exception,
                "The details of an audit record could not be written for operation {Operation} on subject {SubjectKind}. The record was written; its details were lost.",
                record.Operation, record.Subject.Kind);
            notices?.Raise(DetailsLost);
        }
    }

    /// <summary>
    /// Returns false rather than throwing, so the audited operation goes on. Every exception is
    /// caught here, cancellation included, and it is reported as a lost record.
    /// </summary>
    private async Task<bool> WriteAsync(AuditRecord record, CancellationToken ct)
    {
        try
        {
            await store.AppendAsync(record, ct);
            notices?.Resolve(RecordLost, "Audit records are written again.");
            return true;
        }
        catch (Exception exception)
        {
            // No identifier goes into the message: the operation and the kind
            // of subject are enough to find the gap in the record, and an
            // identifier may be the person's own.
            logger.LogError(exception,
                "An audit record could not be written for operation {Operation} on subject {SubjectKind}. The operation succeeded; its record was lost.",
                record.Operation, record.Subject.Kind);
            // Raised on each failure, not only the first.
            notices?.Raise(RecordLost);
            return false;
        }
    }
}
