using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.Audit.AuditDetails;

/// <summary>What to erase and why, together.</summary>
/// <param name="SubjectKind">The kind of thing whose details go, named as the audited operation
/// names it.</param>
/// <param name="SubjectIdentifier">The thing's identifier, as the writing recorded it.</param>
/// <param name="Reason">Why. The record of who did what must say why, the erasure included.</param>
public sealed record EraseAuditDetailsInput(string SubjectKind, string SubjectIdentifier, string Reason);

/// <summary>Erases what the system kept of one subject: its entries' before-and-after, so the
/// person is gone from the system while the record that something was done to them remains.</summary>
public sealed class EraseAuditDetails(
    Permission permission, string notPermittedCode, ICurrentUser currentUser,
    IAuditTrail auditTrail, IAuditDetailsStore? store = null)
{
    /// <summary>
    /// Written to the trail as the operation's name for both the refusal and the performed erasure.
    /// </summary>
    private const string Operation = "EraseAuditDetails";

    /// <summary>The entries erased. Zero when the subject is not there, or the store is absent.</summary>
    public async Task<Result<int>> ExecuteAsync(
        EraseAuditDetailsInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Input is checked before the permission, so malformed input is refused without any entry
        // in the trail.
        if (string.IsNullOrWhiteSpace(input.SubjectKind) || string.IsNullOrWhiteSpace(input.SubjectIdentifier))
        {
            return Result<int>.Failure(ResultError.Validation(AuditFailures.SubjectRequired,
                "Erasing details names one subject: its kind and its identifier.",
                string.IsNullOrWhiteSpace(input.SubjectKind) ? nameof(input.SubjectKind) : nameof(input.SubjectIdentifier)));
        }

        if (string.IsNullOrWhiteSpace(input.Reason))
        {
            return Result<int>.Failure(ResultError.Validation(
                AuditFailures.ReasonRequired, "Erasing details says why.", nameof(input.Reason)));
        }

        // Trimmed so that " X" and "X" name one subject to the store and in the trail.
        var subject = AuditSubject.Of(input.SubjectKind.Trim(), input.SubjectIdentifier.Trim());

        if (!currentUser.HasPermission(permission))
        {
            var error = ResultError.Unauthorized(notPermittedCode,
                "The current user does not hold the permission required to erase the details of audit records.");
            // A refused erasure is recorded too, naming the subject it was aimed at.
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<int>.Failure(error);
        }

        // With no store, nothing is erased, yet the call still succeeds with zero and is recorded
        // below.
        var erased = store is null ? 0 : await store.EraseSubjectAsync(subject, cancellationToken);

        // Recorded only after the store returns: if erasing throws, no performed entry is written.
        await auditTrail.PerformedAsync(Operation, subject, input.Reason.Trim(), cancellationToken);

        return Result<int>.Success(erased);
    }
}
