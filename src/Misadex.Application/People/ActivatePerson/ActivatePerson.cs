using Misadex.Application.Audit;
using Misadex.Application.Results;

namespace Misadex.Application.People.ActivatePerson;

/// <summary>
/// What activating a person means &#8212; minute 00004; design doc &#167;4.4, &#167;7.
///
/// <para>
/// One administrator decides; the application carries the decision out; it belongs to the
/// audit trail. Permission is required.
/// The administrator is free to decide &#8212; activating is deciding that person may work
/// again. A person already free to work is not again activated.
/// </para>
/// </summary>
public sealed class ActivatePerson
{
    private const string Operation = "ActivatePerson";

    private readonly DeactivationRegistration _registration;
    private readonly Security.ICurrentUser _currentUser;
    private readonly IDeactivationStore _store;
    private readonly DeactivationSnapshot _snapshot;
    private readonly IAuditTrail _auditTrail;

    /// <summary>Creates the use case with the registration it gets its permissions from.</summary>
    public ActivatePerson(
        DeactivationRegistration registration,
        Security.ICurrentUser currentUser,
        IDeactivationStore store,
        DeactivationSnapshot snapshot,
        IAuditTrail auditTrail)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _snapshot = snapshot;
        _auditTrail = auditTrail;
    }

    /// <summary>Activates the person, or explains why not.</summary>
    public async Task<Result> ExecuteAsync(ActivatePersonInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Same audit subject as DeactivatePerson, so a person's deactivations and activations sit
        // under one subject.
        var subject = AuditSubject.Of("Deactivation", input.Person.Value);
        ResultError? refusal = null;
        // Activation asks for the same MayDeactivate permission as deactivation. The store is only
        // read once that holds, so a caller without it learns nothing of who is deactivated.
        if (!_currentUser.HasPermission(_registration.MayDeactivate))
        {
            refusal = ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to activate a person.",
                null);
        }
        else if (await _store.ReadAsync(input.Person, cancellationToken) is null)
        {
            refusal = ResultError.NotFound("People.NotDeactivated", $"'{input.Person}' is not deactivated.", null);
        }

        // Both refusals are written to the audit trail with their code before returning.
        if (refusal is not null)
        {
            await _auditTrail.RefusedAsync(Operation, subject, refusal.Code, cancellationToken);
            return Result.Failure(refusal);
        }

        // The store goes first, the snapshot second and the audit last: if the removal throws, the
        // snapshot is untouched and no performed entry is written.
        await _store.RemoveAsync(input.Person, cancellationToken);
        _snapshot.Activated(input.Person);
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result.Success();
    }
}
