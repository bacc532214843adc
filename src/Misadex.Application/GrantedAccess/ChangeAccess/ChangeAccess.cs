/*
 * Applies one change to a person's granted profiles. It checks that the caller holds some granting
 * right, refuses an empty or self-contradicting change, and checks every newly granted and every
 * revoked profile against GrantingRules. Only then does it write the resulting profile set. The
 * store is read once, and that read both skips profiles already held and is handed to each revoke
 * check. Each refusal and the final success go to the audit trail under the same operation and
 * subject.
 */
using Misadex.Application.Audit;
using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ChangeAccess;

/// <summary>
/// One account's granting of access to an IAM module, profile by profile.
/// </summary>
public sealed class ChangeAccess
{
    private readonly GrantedAccessRegistration registration;
    private readonly ICurrentUser currentUser;
    private readonly IGrantedAccessStore store;
    private readonly IAuditTrail auditTrail;
    private readonly GrantedAccessSnapshot snapshot;
    private readonly TimeProvider time;
    private readonly IEnumerable<IGrantedAccessUserKinds> userKinds;
    /// <summary>
    /// Optional, and handed to GrantingRules as it is, null included.
    /// </summary>
    private readonly DeactivationSnapshot? deactivations;

    private const string Operation = "ChangeAccess";

    public ChangeAccess(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail,
        GrantedAccessSnapshot snapshot,
        TimeProvider time,
        IEnumerable<IGrantedAccessUserKinds> userKinds,
        DeactivationSnapshot? deactivations = null)
    {
        this.registration = registration;
        this.currentUser = currentUser;
        this.store = store;
        this.auditTrail = auditTrail;
        this.snapshot = snapshot;
        this.time = time;
        this.userKinds = userKinds;
        this.deactivations = deactivations;
    }

    public async Task<Result> ExecuteAsync(
        ChangeAccessInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var subject = AuditSubject.Of("GrantedAccess", input.Person.Value);
        // The rules are built afresh for each call from the injected services.
        var rules = new GrantingRules(
            registration, currentUser, store, userKinds, deactivations);

        if (!rules.Rights.Any)
        {
            return await RefusedAsync(
                subject, rules.NotPermitted("change"), cancellationToken);
        }

        // Ordinal sets drop duplicate names but treat names differing only in case as different
        // profiles.
        var toGrant = input.Grant.ToHashSet(StringComparer.Ordinal);
        var toRevoke = input.Revoke.ToHashSet(StringComparer.Ordinal);

        // An empty change is refused, and so is a profile both granted and revoked.
        if (toGrant.Count + toRevoke.Count == 0 || toGrant.Overlaps(toRevoke))
        {
            return await RefusedAsync(
                subject,
                ResultError.Validation(
                    "GrantedAccess.NothingToChange",
                    "A change of access grants or revokes something, and names no profile both ways.",
                    "Profiles"),
                cancellationToken);
        }

        // Each profile granted must be one the caller is allowed to grant. Profiles already held
        // are not checked again — re-granting something held is not a grant.
        var held = await store.ReadAsync(input.Person, cancellationToken);

        // With no grant held, held is null, so the comparison is null != true and every profile is
        // checked. Holding {A} and granting {A, B} checks only B.
        foreach (var profile in toGrant.Where(profile => held?.Profiles.Contains(profile) != true))
        {
            var refusal = await rules.RefusalToGrantAsync(input.Person, profile, cancellationToken);
            if (refusal is not null)
            {
                return await RefusedAsync(subject, refusal, cancellationToken);
            }
        }

        // Every revoked profile is checked, whether or not it is held.
        foreach (var profile in toRevoke)
        {
            var refusal = await rules.RefusalToRevokeAsync(
                input.Person, held, profile, cancellationToken);
            if (refusal is not null)
            {
                return await RefusedAsync(subject, refusal, cancellationToken);
            }
        }

        // Example: held {A, B}, grant {C}, revoke {A} gives {B, C}. Because overlaps were refused
        // earlier, the order of union and except cannot change the result.
        var remaining = new HashSet<string>(held?.Profiles ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        remaining.UnionWith(toGrant);
        remaining.ExceptWith(toRevoke);

        // A change that leaves nothing removes the record rather than saving an empty grant.
        if (remaining.Count == 0)
        {
            await store.RemoveAsync(input.Person, cancellationToken);
            snapshot.Removed(input.Person);
        }
        else
        {
            // A null or empty name keeps the held name, or null when nothing is held.
            var grant = new AccessGrant(
                input.Person,
                string.IsNullOrEmpty(input.Name) ? held?.Name : input.Name,
                remaining,
                currentUser.EffectiveIdentity,
                time.GetUtcNow(),
                currentUser.EffectiveName);

            await store.SaveAsync(grant, cancellationToken);
            // The snapshot is updated only after the store write returns, so a failed save leaves
            // it and the audit untouched.
            snapshot.Saved(grant);
        }

        await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result.Success();
    }

    private async Task<Result> RefusedAsync(
        AuditSubject subject, ResultError error, CancellationToken cancellationToken)
    {
        // Only the error code is audited, not its message.
        await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
        return Result.Failure(error);
    }
}

/// <summary>
/// A change of access to an IAM module: every profile granted, and every profile revoked, in one
/// act. Either may be empty, but not both.
/// </summary>
public sealed record ChangeAccessInput(
    UserIdentity Person,
    string? Name,
    IReadOnlyCollection<string> Grant,
    IReadOnlyCollection<string> Revoke);
