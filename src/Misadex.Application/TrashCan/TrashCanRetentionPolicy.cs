namespace Misadex.Application.TrashCan;

/// <summary>
/// How long the trash can keeps a record by the age of its deletion.
/// </summary>
public sealed record TrashCanRetentionPolicy
{
    /// <summary>
    /// The policy with no horizon: a record is kept until it is purged.
    /// </summary>
    public static TrashCanRetentionPolicy KeepIndefinitely { get; } = new(maximumAge: null);

    /// <summary>
    /// Keeps a record only for this long after its deletion.
    /// </summary>
    public static TrashCanRetentionPolicy KeepFor(TimeSpan age)
    {
        // Zero and negative spans are refused, so a MaximumAge that is set is always positive.
        if (age <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(age), age, "A trash can's horizon must be positive.");
        }
        return new TrashCanRetentionPolicy(age);
    }

    /// <summary>
    /// Private, so every policy comes through KeepIndefinitely or KeepFor and its horizon is null
    /// or positive.
    /// </summary>
    private TrashCanRetentionPolicy(TimeSpan? maximumAge) => MaximumAge = maximumAge;

    /// <summary>
    /// The horizon, or <see langword="null"/> to keep a record until it is
    /// purged.
    /// </summary>
    public TimeSpan? MaximumAge { get; }
}
