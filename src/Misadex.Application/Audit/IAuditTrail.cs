namespace Misadex.Application.Audit;

/// <summary>
/// Records what people did and what they were refused, under the name of the
/// person acting and, where one acted for another, under both names.
/// </summary>
public interface IAuditTrail
{
    /// <summary>
    /// An attempt that was refused: the operation was wanted and a rule said
    /// it could not happen.
    /// </summary>
    Task RefusedAsync(string operation, AuditSubject subject, string outcomeCode, CancellationToken ct = default);

    /// <summary>
    /// What was done, recorded under the given actor rather than the
    /// session's own.
    /// </summary>
    Task PerformedAsync(AuditActor actor, string operation, AuditSubject subject, CancellationToken ct = default);

    /// <summary>
    /// An attempt that was refused, recorded under the given actor rather than
    /// the session's own.
    /// </summary>
    Task RefusedAsync(AuditActor actor, string operation, AuditSubject subject, string outcomeCode,
        CancellationToken ct = default);

    /// <summary>
    /// Performed, with the reason given for doing it. By default the reason is
    /// not recorded.
    /// </summary>
    public Task PerformedAsync(string operation, AuditSubject subject, string reason,
        CancellationToken ct = default)
    {
        // AuditTrail replaces this with an overload that records the reason. Other implementations
        // lose it silently.
        return PerformedAsync(operation, subject, ct);
    }

    /// <summary>
    /// Performed, and changed on the record, under the person's own name.
    /// </summary>
    public Task ChangedAsync(string operation, AuditSubject subject, AuditChange change,
        CancellationToken ct = default)
    {
        // By default only the operation is recorded; the change is not.
        return PerformedAsync(operation, subject, ct);
    }

    /// <summary>
    /// As <see cref="ChangedAsync(string, AuditSubject, AuditChange, CancellationToken)"/>,
    /// written under the given actor rather than the session's own.
    /// </summary>
    public Task ChangedAsync(AuditActor actor, string operation, AuditSubject subject, AuditChange change,
        CancellationToken ct = default)
    {
        // Recorded as Performed. Neither the kind of change nor its details are kept.
        return PerformedAsync(actor, operation, subject, ct);
    }

    /// <summary>
    /// The session's own Performed entry. The defaults that take no actor end here.
    /// </summary>
    Task PerformedAsync(string operation, AuditSubject subject, CancellationToken ct = default);
}
