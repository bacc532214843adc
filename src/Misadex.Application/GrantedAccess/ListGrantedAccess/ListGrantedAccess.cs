/*
 * Builds the list of recorded grants that the current user may see. A GrantingRights built from
 * the registration and the current user first decides whether the user may grant anything at all;
 * if not, the refusal is audited and a failure is returned. Otherwise every stored grant, the
 * stored settings and the set of deactivated people are read. Each grant becomes one entry, which
 * is then filtered and sorted. The success is audited, and the output carries the entries, the
 * user's areas, the profiles they may grant and whether they are the administrator.
 */
using Misadex.Application.Audit;
using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ListGrantedAccess;

/// <summary>
/// Everyone holding access by a grant on record, limited to the profiles the current user may grant and revoke.
/// </summary>
[AuditedRead("Discloses who may do what")]
public sealed class ListGrantedAccess
{
    private const string Operation = nameof(ListGrantedAccess);

    private readonly GrantedAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IGrantedAccessStore _store;
    private readonly IAuditTrail _auditTrail;
    private readonly DeactivationSnapshot? _deactivations;

    public ListGrantedAccess(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail,
        DeactivationSnapshot? deactivations = null)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _auditTrail = auditTrail;
        _deactivations = deactivations;
    }

    /// <summary>
    /// Lists everyone, grouped by person and ordered by name, leaving out the people who hold nothing the current
    /// user covers. Profiles on record that the code no longer declares are shown to the administrator alone.
    /// </summary>
    public async Task<Result<ListGrantedAccessOutput>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var subject = AuditSubject.OfSet("GrantedAccess");
        // Computed once per call and used both to gate the listing and to filter each person's
        // profiles.
        var rights = new GrantingRights(_registration, _currentUser);
        if (!rights.Any)
        {
            var error = ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to list granted access.");
            // The refusal is recorded in the audit trail before the failure is returned.
            await _auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<ListGrantedAccessOutput>.Failure(error);
        }

        var grants = await _store.ListAsync(cancellationToken);
        var settings = await _store.ReadSettingsAsync(cancellationToken) ?? GrantedAccessSettings.Default;
        var declared = _registration.Profiles;
        // Without a deactivation snapshot, every entry is reported as not deactivated.
        var deactivated = _deactivations is { } deactivations
            ? await deactivations.ReadAsync(cancellationToken)
            : new HashSet<UserIdentity>();

        // Drops people left with nothing visible, such as someone whose profiles all lie outside
        // the user's areas. Sorts by name, falling back to the identity value when there is no
        // name; two people both named "Ana" are then ordered by identity.
        var people = grants
            .Select(grant =>
            {
                // Walks the declared profiles rather than the recorded names, so held profiles
                // keep declaration order and undeclared names fall out. For example, a grant of
                // {"b","x"} with "a" and "b" declared and "b" covered yields [b].
                var held = declared.All
                    .Where(profile => grant.Profiles.Contains(profile.Name) && rights.Covers(profile.Name))
                    .ToList().AsReadOnly();
                return new GrantedAccessEntry(
                    grant.Person,
                    grant.Name,
                    held,
                    rights.IsAdministrator
                        ? grant.Profiles.Where(name => declared.Find(name) is null)
                            .Order(StringComparer.Ordinal).ToList().AsReadOnly()
                        : Array.Empty<string>(),
                    grant.ChangedBy,
                    grant.ChangedAt,
                    grant.ChangedByName,
                    deactivated.Contains(grant.Person));
            })
            .Where(entry => entry.Profiles.Count > 0 || entry.UnknownProfiles.Count > 0)
            .OrderBy(entry => entry.Name ?? entry.Person.Value, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Person.Value, StringComparer.Ordinal)
            .ToList();

        // Audited only once the list has been built successfully.
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<ListGrantedAccessOutput>.Success(
            new ListGrantedAccessOutput(people, rights.Areas, rights.Grantable(settings.SupersMayGrantSuper), rights.IsAdministrator));
    }
}
