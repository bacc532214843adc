using Misadex.Application.Results;

namespace Misadex.Application.TrashCan;

/// <summary>
/// What a kind's rules are asked about when it's restored: the entry, the
/// record the server kept for it, and the rows its delete removed - with,
/// held in the order the delete found them, so a restore's undo inserts them
/// back in that order when their tables count up.
///
/// TRecord is the type the registration declared the kind's records as: the
/// cast happened once, where the registration was written, rather than in
/// each kind's rules.
/// </summary>
public sealed record DeletedRecord<TRecord>(
    TrashCanEntry Entry,
    TRecord Record,
    IReadOnlyList<DeletedDocument> With) where TRecord : class;

/// <summary>
/// What a kind's restore is allowed to depend on.
///
/// FindObstaclesAsync's words are read through
/// Misadex.Application.Failures.FailureText, under
/// TrashCanMessages.RestoreBlocked: the row it names as changed since the
/// delete is wanted there as {currentOne}, the restore's choice as
/// {wantedOne}.
/// </summary>
/// <remarks>
/// Which rules a kind uses is the registration's to say, not the kind's:
/// TrashCanKindBuilder.Rules declares RulesType, the two use cases resolve the one
/// their kind declared, and a product swapping in its own before the call
/// changes both.
/// </remarks>
public interface IRestoreRules<TRecord> where TRecord : class
{
    /// <summary>What would stand in the way of bringing the record back - empty,
    /// when nothing will.</summary>
    /// <remarks>
    /// Whether the row that took the place a restore would take has changed is
    /// TestRestoreAsync's own check, made once per kind rather than in every
    /// kind's words.
    /// </remarks>
    Task<IReadOnlyList<ResultError>> FindObstaclesAsync(
        DeletedRecord<TRecord> deleted,
        CancellationToken ct = default);

    /// <summary>
    /// Whether this sign-in may bring back a kind's entry another one deleted:
    /// the entry is enough to decide, without the kind's own records being
    /// read to do so.
    /// </summary>
    /// <remarks>
    /// The default - for rules that don't override this - is no.
    /// </remarks>
    Task<bool> MayRestoreOthersAsync(TrashCanEntry entry, Security.ICurrentUser user,
        CancellationToken ct = default) => Task.FromResult(false);

    /// <summary>
    /// What to do once the rows have been brought back: nothing, by default - each
    /// kind's id written back and the cache over the rows cleared are the use
    /// case's alone, for every kind.
    /// </summary>
    /// <remarks>
    /// A kind whose rows' brought each make a new permission effective - a grant,
    /// a role's membership, its grants, its inheritances - overrides this, and
    /// counts them and cuts the granted-access cache, exactly as the use cases
    /// that made (or deleted) those very rows do.
    /// </remarks>
    Task AfterRestoredAsync(DeletedRecord<TRecord> restored, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// What to do once an entry's rows have been erased: nothing, by default.
    /// </summary>
    Task AfterPurgedAsync(TrashCanEntry entry, TRecord purged, CancellationToken ct = default)
        => Task.CompletedTask;
}
