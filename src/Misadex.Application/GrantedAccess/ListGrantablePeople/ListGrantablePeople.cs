using Misadex.Application.Audit;
using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ListGrantablePeople;

/// <summary>
/// Lists the people a grant could be written for.
/// </summary>
public sealed class ListGrantablePeople
{
    private const string Operation = "ListGrantablePeople";

    private readonly GrantedAccessRegistration registration;
    private readonly ICurrentUser currentUser;
    private readonly IKnownPeople people;
    private readonly IAuditTrail auditTrail;
    private readonly DeactivationSnapshot? deactivations;

    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="registration">The registration.</param>
    /// <param name="currentUser">The current user.</param>
    /// <param name="people">The people known to the host.</param>
    /// <param name="auditTrail">The audit trail.</param>
    /// <param name="deactivations">The deactivation marks. Optional — when the host gives none, nobody reads as deactivated.</param>
    public ListGrantablePeople(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IKnownPeople people,
        IAuditTrail auditTrail,
        DeactivationSnapshot? deactivations = null)
    {
        this.registration = registration;
        this.currentUser = currentUser;
        this.people = people;
        this.auditTrail = auditTrail;
        this.deactivations = deactivations;
    }

    /// <summary>
    /// Run the use case.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The people known to the host, in order.</returns>
    public async Task<Result<IReadOnlyList<KnownPerson>>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Any granting right anywhere is enough to list people; the refusal is audited against the
        // set of grantable people, not a person.
        if (!this.registration.MayGrantSomewhere(this.currentUser))
        {
            var error = ResultError.Unauthorized(
                this.registration.NotPermittedCode,
                "The current user does not hold the permission required to list the people who may be granted access.");
            await this.auditTrail.RefusedAsync(Operation, AuditSubject.OfSet("GrantablePeople"), error.Code, cancellationToken);
            return Result<IReadOnlyList<KnownPerson>>.Failure(error);
        }

        // The host's order is kept, whether the list is filtered or not.
        var known = await this.people.ListAsync(cancellationToken);

        // Without deactivation marks nobody reads as deactivated, and the host's list is returned
        // as it came.
        if (this.deactivations is null)
        {
            return Result<IReadOnlyList<KnownPerson>>.Success(known);
        }

        // The marks are read once per call; a person marked deactivated is left out, and the rest
        // keep their place.
        var deactivated = await this.deactivations.ReadAsync(cancellationToken);
        return Result<IReadOnlyList<KnownPerson>>.Success([.. known.Where(person => !deactivated.Contains(person.Identity))]);
    }
}
