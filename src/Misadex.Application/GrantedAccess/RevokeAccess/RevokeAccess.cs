using Misadex.Application.Audit;
using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.RevokeAccess;

/// <summary>Removes one access profile from a person, removing the record of their grants altogether once there is none left.</summary>
public sealed class RevokeAccess
{
    private const string Operation = nameof(RevokeAccess);

    private readonly GrantedAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IGrantedAccessStore _store;
    private readonly IAuditTrail _auditTrail;
    private readonly GrantedAccessSnapshot _snapshot;
    private readonly TimeProvider _time;
    private readonly DeactivationSnapshot? _deactivations;

    public RevokeAccess(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail,
        GrantedAccessSnapshot snapshot,
        TimeProvider time,
        DeactivationSnapshot? deactivations = null)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _auditTrail = auditTrail;
        _snapshot = snapshot;
        _time = time;
        _deactivations = deactivations;
    }

    /// <summary>
    /// Removes <see cref="RevokeAccessInput.Profile"/> from <see cref="RevokeAccessInput.Person"/>, deleting the
    /// person's record of grants altogether where it was their only profile. The administrator's profile cannot be
    /// removed from the current user themselves or from the last stored administrator.
    /// </summary>
    public async Task<Result> ExecuteAsync(RevokeAccessInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var subject = AuditSubject.Of("GrantedAccess", input.Person.Value);
        // No user-kind sources are passed, because revoking never consults kinds. Only granting
        // checks them.
        var rules = new GrantingRules(_registration, _currentUser, _store, [], _deactivations);
        // Read first because the revoke rules need the person's current record. The value is null
        // when the person has none.
        var held = await _store.ReadAsync(input.Person, cancellationToken);
        if (await rules.RefusalToRevokeAsync(input.Person, held, input.Profile, cancellationToken) is { } refusal)
        {
            return await RefusedAsync(subject, refusal, cancellationToken);
        }

        // held is non-null here because a missing record makes RefusalToRevokeAsync return
        // NotHeld.
        var remaining = held!.Profiles.Where(name => name != input.Profile).ToHashSet(StringComparer.Ordinal);
        if (remaining.Count == 0)
        {
            // An emptied record is deleted rather than stored with no profiles.
            await _store.RemoveAsync(input.Person, cancellationToken);
            // The snapshot is updated only after the store succeeds. This process then sees the
            // change straight away instead of after the refresh interval.
            _snapshot.Removed(input.Person);
        }
        else
        {
            // Everything else in the record is kept. Only the profiles and who changed it, and
            // when, are restamped.
            var changed = held with
            {
                Profiles = remaining,
                ChangedBy = _currentUser.EffectiveIdentity,
                ChangedAt = _time.GetUtcNow(),
                ChangedByName = _currentUser.EffectiveName,
            };
            await _store.SaveAsync(changed, cancellationToken);
            _snapshot.Saved(changed);
        }

        // Audited as performed only once the store and the snapshot both reflect the change.
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result.Success();
    }

    private async Task<Result> RefusedAsync(AuditSubject subject, ResultError error, CancellationToken cancellationToken)
    {
        await _auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result.Failure(error);
    }
}

/// <summary>The input to revoking an access profile.</summary>
public sealed record RevokeAccessInput(UserIdentity Person, string Profile);
