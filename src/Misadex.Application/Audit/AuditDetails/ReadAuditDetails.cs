using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.Audit.AuditDetails;

/// <summary>What to read: one record's detail.</summary>
public sealed record ReadAuditDetailsInput(Guid RecordId);

/// <summary>Discloses the before-and-after kept on one change. It needs two permissions together,
/// reading the trail and reading the detail's content. A user holding only one is turned away.</summary>
/// <remarks>The detail records what the record held before and after the change, and the read is
/// itself recorded, because even opening it says someone looked.</remarks>
[AuditedRead("Discloses what a record held before and after a change")]
public sealed class ReadAuditDetails(
    Permission readTheTrail, Permission readTheDetails, string notPermittedCode, ICurrentUser currentUser,
    IAuditTrail auditTrail, IAuditDetailsStore? store = null)
{
    private const string Operation = "ReadAuditDetails";

    /// <summary>Whether the current user holds both permissions: the trail, and its contents.</summary>
    public bool MayRead => currentUser.HasPermission(readTheTrail) && currentUser.HasPermission(readTheDetails);

    /// <summary>Refused when the user lacks either of the two permissions.</summary>
    public async Task<Result<IReadOnlyList<AuditDetail>>> ExecuteAsync(
        ReadAuditDetailsInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Built before the permission check, so a refusal can name the record it was aimed at.
        var subject = AuditSubject.Of(SubjectKind, input.RecordId.ToString());

        // Both are required; holding just one refuses the read exactly as holding neither does.
        if (!currentUser.HasPermission(readTheTrail) || !currentUser.HasPermission(readTheDetails))
        {
            var error = ResultError.Unauthorized(notPermittedCode,
                "The current user does not hold the permission required to read the details of an audit record.");
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<IReadOnlyList<AuditDetail>>.Failure(error);
        }

        // With no store, the result is an empty list, still recorded as a performed read.
        var details = store is null
            ? []
            : await store.ReadAsync(input.RecordId, cancellationToken);

        // Reached only once the store has returned: a read that throws leaves no performed entry.
        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);

        return Result<IReadOnlyList<AuditDetail>>.Success(details);
    }

    /// <summary>
    /// The subject kind under which a read of one audit record's details is written in the trail.
    /// </summary>
    internal const string SubjectKind = "AuditRecord";
}
