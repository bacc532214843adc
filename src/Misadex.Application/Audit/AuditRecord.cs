namespace Misadex.Application.Audit;

/// <summary>
/// One entry of the audit record: who did what to which subject, when, and
/// with what outcome. Refused attempts are recorded as well as performed ones.
///
/// The fields are deliberately plain values, not entities: the record must
/// outlive the person it is about and the row it is about (the row may be
/// deleted; the attempt to touch it was still made).
/// </summary>
public sealed record AuditRecord(
    AuditActor Actor,
    DateTimeOffset OccurredAt,
    string Operation,
    AuditSubject Subject,
    AuditOutcome Outcome,
    string OutcomeCode,
    string? Reason,
    AuditChangeKind? Change = null,
    Guid? Id = null);
