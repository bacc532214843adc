using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.People.ListPeople
{
    /// <summary>
    /// Every person the application knows of, with their access profiles when the current user may manage and see them,
    /// whether they are deactivated and when they were last seen. Known people come first, then every held person the
    /// known list doesn't cover and whose profiles the current user sees.
    /// </summary>
    [AuditedRead("Discloses who may do what")]
    public sealed class ListPeople
    {
        private const string Operation = "ListPeople";

        private readonly ICurrentUser currentUser;
        private readonly IKnownPeople people;
        private readonly IAuditTrail auditTrail;
        private readonly PeopleListRegistration? listing;
        private readonly GrantedAccessRegistration? grantedAccess;
        private readonly IGrantedAccessStore? grants;
        private readonly DeactivationSnapshot? deactivations;
        private readonly ISignInRegister? register;

        /// <summary>The people who may use the application — known identities, sorted by name.</summary>
        public ListPeople(
            ICurrentUser currentUser,
            IKnownPeople people,
            IAuditTrail auditTrail,
            PeopleListRegistration? listing = null,
            GrantedAccessRegistration? grantedAccess = null,
            IGrantedAccessStore? grants = null,
            DeactivationSnapshot? deactivations = null,
            ISignInRegister? register = null)
        {
            this.currentUser = currentUser;
            this.people = people;
            this.auditTrail = auditTrail;
            this.listing = listing;
            this.grantedAccess = grantedAccess;
            this.grants = grants;
            this.deactivations = deactivations;
            this.register = register;
        }

        /// <summary>Lists the known people given the current user's permissions — declared as a permission by the host, or managing some area via the access-rights settings.</summary>
        public async Task<Result<ListPeopleOutput>> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            var subject = AuditSubject.OfSet("People");

            // Access is shown only when both the granted-access registration and its store are
            // present; without either, rights stays null and no grants are read.
            var rights = grantedAccess is not null && grants is not null
                ? new GrantingRights(grantedAccess, currentUser)
                : null;
            // Either the host-declared list permission or managing at least one area lets the list
            // through; only lacking both refuses.
            if (listing is null || !currentUser.HasPermission(listing.MayList))
            {
                if (rights is null || !rights.Any)
                {
                    var error = ResultError.Unauthorized(
                        listing?.NotPermittedCode ?? grantedAccess?.NotPermittedCode ?? throw new InvalidOperationException(
                            "Call AddMisadexGrantedAccess or AddMisadexPeopleList, which say who may list the people."),
                        "The current user does not hold the permission required to list the people.");
                    await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
                    return Result<ListPeopleOutput>.Failure(error);
                }
            }

            var showsAccess = rights?.Any == true;
            var held = showsAccess
                ? (await grants!.ListAsync(cancellationToken)).ToDictionary(grant => grant.Person)
                : new Dictionary<UserIdentity, AccessGrant>();
            var deactivated = deactivations is null
                ? new HashSet<UserIdentity>()
                : await deactivations.ReadAsync(cancellationToken);
            var seen = register is null
                ? new Dictionary<UserIdentity, DateTimeOffset>()
                : (await register.ListAsync(cancellationToken)).ToDictionary(person => person.Identity, person => person.LastSeen);
            var known = (await people.ListAsync(cancellationToken)).ToList();
            var knownIdentities = known.Select(person => person.Identity).ToHashSet();
            ListedPerson Entry(KnownPerson person)
            {
                // Only declared profiles the person holds and the current user covers, in declared
                // order; held names with no declared profile are dropped.
                var profiles = showsAccess && held.TryGetValue(person.Identity, out var grant)
                    ? new List<AccessProfile>(grantedAccess!.Profiles.All.Where(profile => grant.Profiles.Contains(profile.Name) && rights!.Covers(profile.Name)))
                    : (IReadOnlyList<AccessProfile>)Array.Empty<AccessProfile>();
                return new ListedPerson(
                    person,
                    profiles,
                    deactivated.Contains(person.Identity),
                    seen.TryGetValue(person.Identity, out var lastSeen) ? lastSeen : null);
            }

            // The page is one combined list: a row per known person, then one row per held person the known list
            // doesn't cover, as long as the current user sees any of their profiles.
            var listed = known.Select(Entry)
                .Concat(held.Values.Where(grant => !knownIdentities.Contains(grant.Person))
                    .Select(grant => Entry(new KnownPerson(grant.Person, grant.Name ?? grant.Person.Value)))
                    .Where(entry => entry.Profiles.Count > 0))
                .OrderBy(entry => entry.Person.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(entry => entry.Person.Identity.Value, StringComparer.Ordinal)
                .ToList();
            // Audited as performed only after every read succeeded; an exception from any store
            // propagates unaudited.
            await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
            return Result<ListPeopleOutput>.Success(new ListPeopleOutput(
                listed,
                showsAccess ? rights!.Areas : Array.Empty<AccessArea>(),
                showsAccess,
                rights?.IsAdministrator ?? false,
                KnowsLastSeen: register is not null,
                KeepsDeactivations: deactivations is not null));
        }
    }
}
