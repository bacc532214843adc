using Misadex.Application.Audit;
using Misadex.Application.Persistence;
using Misadex.Application.Security;

namespace Misadex.Application.TrashCan;

/// <summary>
/// <see cref="ITrashCan"/>: takes the people who are behind the page from <see cref="ICurrentUser"/> and
/// sends the deletion to the store, together with when it happens.
/// </summary>
internal sealed class TrashCanDeleter(
    TrashCanRegistration registration, ICurrentUser currentUser, ITrashCanStore store, TimeProvider time) : ITrashCan
{
    /// <summary>
    /// Deletes as the current user, recording both its acting and effective identity and name.
    /// </summary>
    public Task<SaveOutcome> DeleteAsync(TrashCanDeletion deletion, CancellationToken ct = default) =>
        DeleteAsync(AuditActor.Person(currentUser.ActingIdentity, currentUser.EffectiveIdentity,
            currentUser.ActingName, currentUser.EffectiveName), deletion, ct);

    public Task<SaveOutcome> DeleteAsync(AuditActor actor, TrashCanDeletion deletion, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(deletion);

        // Every kind involved, the record's own and each one brought with it, has to be
        // registered in AddMisadexTrashCan.
        foreach (var recordType in new[] { deletion.RecordType }
            .Concat(deletion.WithRecords.Select(named => named.RecordType)))
        {
            // Every kind is checked before the store is called, so an unregistered one throws
            // InvalidOperationException and nothing is moved.
            if (registration.KindOf(recordType) is null)
            {
                throw new InvalidOperationException("The trash can has no kind for " + recordType.Name
                    + ": register it in AddMisadexTrashCan before deleting one.");
            }
        }

        // The time comes from the injected TimeProvider, in UTC, so tests can fix the clock.
        return store.MoveAsync(new TrashCanMove(deletion, actor, time.GetUtcNow()), ct);
    }
}

/// <summary>What the store writes down: one deletion, who made it, and when.</summary>
public sealed record TrashCanMove(TrashCanDeletion Deletion, AuditActor DeletedBy, DateTimeOffset DeletedAt);
