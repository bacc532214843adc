using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.Audit.ReadAuditTrail;

/// <summary>Reads the audit trail, one page at a time, newest first.</summary>
[AuditedRead("Discloses the record of who did what")]
public sealed class ReadAuditTrail(Permission permission, string notPermittedCode, ICurrentUser currentUser,
    IAuditReader reader, IAuditTrail auditTrail)
{
    private const string Operation = "ReadAuditTrail";
    private const string TrailSubjectKind = "AuditTrail";

    public async Task<Result<ReadAuditTrailOutput>> ExecuteAsync(ReadAuditTrailInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The subject is the trail as a whole, not any one record in it.
        var subject = AuditSubject.OfSet(TrailSubjectKind);

        if (!currentUser.HasPermission(permission))
        {
            var error = ResultError.Unauthorized(notPermittedCode,
                "The current user does not hold the permission required to read the audit trail.");
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<ReadAuditTrailOutput>.Failure(error);
        }

        // Skip and Take are already in range: the input's constructor rejects anything else.
        var records = await reader.ReadNewestFirstAsync(input.Skip, input.Take, cancellationToken);

        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);

        // A full page says more may remain. With Take 50: 50 back gives true, even if none follow;
        // 37 back gives false.
        return Result<ReadAuditTrailOutput>.Success(new ReadAuditTrailOutput(records, records.Count == input.Take));
    }
}

/// <summary>What to read, newest first.</summary>
public sealed record ReadAuditTrailInput
{
    public ReadAuditTrailInput(int Skip, int Take)
    {
        // Skip 0 starts at the newest record.
        if (Skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Skip), Skip, "A page cannot start before the newest record.");
        }

        this.Skip = Skip;

        // Take 0 would return zero records, which would always equal Take and so always claim more
        // may remain.
        if (Take < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(Take), Take, "A page holds at least one record.");
        }

        this.Take = Take;
    }

    public int Skip { get; }
    public int Take { get; }

    /// <summary>
    /// Lets callers write var (skip, take) = input, as a positional record would allow.
    /// </summary>
    public void Deconstruct(out int Skip, out int Take)
    {
        Skip = this.Skip;
        Take = this.Take;
    }
}

/// <summary>The records asked for, and whether more might remain for a later page.</summary>
/// <remarks><paramref name="MoreMayRemain"/> says it may: a full page is suspicion, not
/// proof. Counting the rest is a question nobody here asks.</remarks>
public sealed record ReadAuditTrailOutput(IReadOnlyList<AuditRecord> Records, bool MoreMayRemain);
