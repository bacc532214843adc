using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.GrantAccess;

/// <summary>
/// Grants a user access to this area by giving them a profile.
/// </summary>
/// <remarks>
/// Granting an existing grant adds the profile; a name given replaces the stored
/// one, which is kept when no name is given.
/// </remarks>
public sealed class GrantAccess
{
    private const string Operation = "GrantAccess";

    private readonly GrantedAccessRegistration registration;
    private readonly ICurrentUser currentUser;
    private readonly IGrantedAccessStore store;
    private readonly IAuditTrail auditTrail;
    private readonly GrantedAccessSnapshot snapshot;
    private readonly TimeProvider time;
    private readonly IEnumerable<IGrantedAccessUserKinds> userKinds;

    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="registration">The registration.</param>
    /// <param name="currentUser">The current user.</param>
    /// <param name="store">The store.</param>
    /// <param name="auditTrail">The audit trail.</param>
    /// <param name="snapshot">The published snapshot.</param>
    /// <param name="time">The time provider.</param>
    /// <param name="userKinds">The host's user kinds.</param>
    public GrantAccess(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail,
        GrantedAccessSnapshot snapshot,
        TimeProvider time,
        IEnumerable<IGrantedAccessUserKinds> userKinds)
    {
        this.registration = registration;
        this.currentUser = currentUser;
        this.store = store;
        this.auditTrail = auditTrail;
        this.snapshot = snapshot;
        this.time = time;
        this.userKinds = userKinds;
    }

    /// <summary>
    /// Run the use case.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The person's grant after.</returns>
    public async Task<Result<AccessGrant>> ExecuteAsync(
        GrantAccessInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var subject = AuditSubject.Of("GrantedAccess", input.Person.Value);

        var rules = new GrantingRules(this.registration, this.currentUser, this.store, this.userKinds);
        // No granting rights at all is refused before the profile is looked at.
        if (!rules.Rights.Any)
        {
            return await this.RefusedAsync(subject, rules.NotPermitted("grant"), cancellationToken);
        }

        // A profile already held still goes through the grant rules here, unlike in a change of
        // access.
        var refusal = await rules.RefusalToGrantAsync(input.Person, input.Profile, cancellationToken);
        if (refusal is not null)
        {
            return await this.RefusedAsync(subject, refusal, cancellationToken);
        }

        // The null-forgiving use of the profile below rests on a profile that passed the rules
        // being found in the registration. The name stored is the registration's, not the input's
        // text.
        var profile = this.registration.Profiles.Find(input.Profile);
        // A null grant means this is the person's first, and the profile set starts empty.
        var existing = await this.store.ReadAsync(input.Person, cancellationToken);

        // A profile can be named twice without the user having two of it.
        var profiles = new HashSet<string>(existing?.Profiles ?? Enumerable.Empty<string>(), StringComparer.Ordinal)
        {
            profile!.Name,
        };

        // A name with any characters replaces the stored one; empty or null keeps it, which is
        // null for a first grant.
        var grant = new AccessGrant(
            input.Person,
            input.Name is { Length: > 0 } ? input.Name : existing?.Name,
            profiles,
            this.currentUser.EffectiveIdentity,
            this.time.GetUtcNow(),
            this.currentUser.EffectiveName);

        // Store, then snapshot, then audit: a failing save leaves the snapshot and the trail
        // untouched.
        await this.store.SaveAsync(grant, cancellationToken);
        this.snapshot.Saved(grant);

        await this.auditTrail.PerformedAsync(Operation, subject, cancellationToken);

        return Result<AccessGrant>.Success(grant);
    }

    private async Task<Result<AccessGrant>> RefusedAsync(
        AuditSubject subject,
        ResultError error,
        CancellationToken cancellationToken)
    {
        await this.auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result<AccessGrant>.Failure(error);
    }
}
