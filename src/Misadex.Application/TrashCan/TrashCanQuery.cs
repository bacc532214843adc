namespace Misadex.Application.TrashCan;

/// <summary>A part of the trash can to show: a kind, and/or what the record belonged to.</summary>
public sealed record TrashCanQuery(string? Kind = null, TrashCanReference? BelongsTo = null);

/// <summary>What <see cref="ITrashCanStore.RestoreAsync"/> made of a request.</summary>
public sealed record TrashCanRestoreResult(TrashCanRestoreOutcome Outcome, TrashCanReference? Taken = null)
{
    /// <summary>It is back, under the id it had when it was deleted.</summary>
    public static TrashCanRestoreResult Restored { get; } = new(TrashCanRestoreOutcome.Restored);

    /// <summary>There is nothing there any more to get back (<see cref="TrashCanRestoreOutcome.Gone"/>).</summary>
    public static TrashCanRestoreResult Gone { get; } = new(TrashCanRestoreOutcome.Gone);

    /// <summary>
    /// A living record holds the id (<see cref="TrashCanRestoreOutcome.IdTaken"/>); the one holding
    /// it is named, so the person behind the page can move it aside and try again.
    /// </summary>
    public static TrashCanRestoreResult IdTakenBy(TrashCanReference record) =>
        new(TrashCanRestoreOutcome.IdTaken, record);
}
