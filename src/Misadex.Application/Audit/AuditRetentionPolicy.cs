namespace Misadex.Application.Audit;

/// <summary>
/// How long the audit record is kept, set where the host is — never in the
/// store itself, so that what is kept and for how long are both visible in
/// one place.
/// </summary>
public sealed record AuditRetentionPolicy
{
    private AuditRetentionPolicy(TimeSpan? maximumAge) => MaximumAge = maximumAge;

    /// <summary>
    /// Records older than this horizon are removed.
    /// </summary>
    public static AuditRetentionPolicy KeepFor(TimeSpan age)
    {
        // Zero and negative horizons are refused; KeepIndefinitely is the only policy without one.
        if (age <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(age), age, "A retention horizon must be positive.");

        return new(age);
    }

    /// <summary>
    /// Kept without end.
    /// </summary>
    public static AuditRetentionPolicy KeepIndefinitely { get; } = new((TimeSpan?)null);

    /// <summary>
    /// Null only for KeepIndefinitely; otherwise always a positive span.
    /// </summary>
    public TimeSpan? MaximumAge { get; }
}
