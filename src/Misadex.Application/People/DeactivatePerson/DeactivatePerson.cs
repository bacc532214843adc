using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.People.DeactivatePerson;

/// <summary>
/// What deactivating a person means &#8212; minute 00004; design doc &#167;4.4, &#167;7.
///
/// <para>
/// One administrator decides; the application carries the decision out; deactivation needs no
/// second administrator, but it belongs to the audit trail. A person may not be deactivating
/// themselves, and a person already deactivated is not again. Permission is required &#8212;
/// a member holds none, so none deactivates.
/// </para>
/// </summary>
public sealed class DeactivatePerson
{
    private const string Operation = "DeactivatePerson";

    private readonly DeactivationRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IDeactivationStore _store;
    private readonly DeactivationSnapshot _snapshot;
    private readonly IAuditTrail _auditTrail;
    private readonly TimeProvider _time;
    /// <summary>
    /// Both are optional. The last-administrator check only runs when both are given; otherwise
    /// that rule is skipped.
    /// </summary>
    private readonly GrantedAccess.GrantedAccessRegistration? _grantedAccess;
    private readonly GrantedAccess.IGrantedAccessStore? _grants;

    /// <summary>Creates the use case with the registration it gets its rules from.</summary>
    public DeactivatePerson(
        DeactivationRegistration registration,
        ICurrentUser currentUser,
        IDeactivationStore store,
        DeactivationSnapshot snapshot,
        IAuditTrail auditTrail,
        TimeProvider time,
        GrantedAccess.GrantedAccessRegistration? grantedAccess = null,
        GrantedAccess.IGrantedAccessStore? grants = null)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _snapshot = snapshot;
        _auditTrail = auditTrail;
        _time = time;
        _grantedAccess = grantedAccess;
        _grants = grants;
    }

    /// <summary>Deactivates the person, or explains why not.</summary>
    public async Task<Result<Deactivation>> ExecuteAsync(DeactivatePersonInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Same audit subject as ActivatePerson.
        var subject = AuditSubject.Of("Deactivation", input.Person.Value);
        // Only the first failing rule is returned, so the audited code is that rule's.
        var refusal = await RefusalAsync(input.Person, cancellationToken);
        if (refusal is not null)
        {
            await _auditTrail.RefusedAsync(Operation, subject, refusal.Code, cancellationToken);
            return Result<Deactivation>.Failure(refusal);
        }

        // Name is stored as the caller gave it and may be null. Who decided and when come from the
        // current user and the clock.
        var deactivation = new Deactivation(
            input.Person,
            input.Name,
            _currentUser.EffectiveIdentity,
            _time.GetUtcNow(),
            _currentUser.EffectiveName);
        // The snapshot is also passed to the last-administrator check, so it is updated right
        // after the save. If the save throws, neither the snapshot nor the audit changes.
        await _store.SaveAsync(deactivation, cancellationToken);
        _snapshot.Deactivated(input.Person);
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<Deactivation>.Success(deactivation);
    }

    // Refuses: no permission; oneself; someone already deactivated. Lowest failure bucket
    // first, so permission is asked before the register is rummaged in.
    private async Task<ResultError?> RefusalAsync(UserIdentity person, CancellationToken cancellationToken)
    {
        if (!_currentUser.HasPermission(_registration.MayDeactivate))
        {
            return ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to deactivate a person.",
                null);
        }
        // Compared with the effective identity, the one the deactivation would be recorded
        // against.
        if (person == _currentUser.EffectiveIdentity)
        {
            return ResultError.BusinessRule("People.OwnDeactivation", "A person cannot deactivate themselves.", null);
        }
        // Someone already deactivated is refused here, before the last-administrator check is
        // asked about them.
        if (await _store.ReadAsync(person, cancellationToken) is not null)
        {
            return ResultError.BusinessRule("People.AlreadyDeactivated", $"'{person}' is deactivated already.", null);
        }
        // The last of the *installation* leaving would leave no one who can let a person in.
        // The institution-scoped half is the administration minute, in the institution service.
        if (_grantedAccess is not null && _grants is not null
            && await Administrators.IsLastActiveAsync(person, _grantedAccess, _grants, _snapshot, cancellationToken))
        {
            return ResultError.BusinessRule(
                "People.LastAdministrator",
                "The last stored administrator who is not deactivated cannot be deactivated.",
                null);
        }

        return null;
    }
}
