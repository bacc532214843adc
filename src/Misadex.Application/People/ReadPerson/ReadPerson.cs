/*
 * Reads one person's detail for the current user, or refuses and audits when the user neither
 * holds the listing permission nor manages any area through granting rights. Access data (the held
 * grant, the stored settings and the grantable profiles) is read only when the user manages some
 * area. Deactivation, sign-in and preference data come from whichever optional stores were
 * supplied. A person missing from the known people still counts as known when a grant or
 * deactivation record names them; otherwise the read is a not-found. Refusals and the successful
 * read are audited under the same operation name, the success only after the output is built.
 */
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.People.ReadPerson
{
    /// <summary>
    /// The single person's detail: who they are, when they were first and last seen, whether they are deactivated, and —
    /// where the current user manages them — their access profiles, areas and the profiles that may be granted to them.
    /// </summary>
    [AuditedRead("Discloses who may do what")]
    public sealed class ReadPerson
    {
        /// <summary>
        /// Operation name given to the audit trail for refusals and successful reads alike.
        /// </summary>
        private const string Operation = "ReadPerson";

        private readonly ICurrentUser currentUser;
        private readonly IKnownPeople people;
        private readonly IAuditTrail auditTrail;
        /// <summary>
        /// The optional registrations and stores below are null when their feature isn't set up,
        /// and each one decides which parts of the output get filled; KeepsDeactivations needs both
        /// the deactivation registration and its store.
        /// </summary>
        private readonly PeopleListRegistration? listing;
        private readonly GrantedAccessRegistration? grantedAccess;
        private readonly IGrantedAccessStore? grants;
        private readonly DeactivationRegistration? deactivation;
        private readonly IDeactivationStore? deactivations;
        private readonly ISignInRegister? register;
        private readonly PreferencesRegistration? preferences;
        private readonly IPersonPreferencesStore? preferencesStore;

        /// <summary>The person's detail.</summary>
        public ReadPerson(
            ICurrentUser currentUser,
            IKnownPeople people,
            IAuditTrail auditTrail,
            PeopleListRegistration? listing = null,
            GrantedAccessRegistration? grantedAccess = null,
            IGrantedAccessStore? grants = null,
            DeactivationRegistration? deactivation = null,
            IDeactivationStore? deactivations = null,
            ISignInRegister? register = null,
            PreferencesRegistration? preferences = null,
            IPersonPreferencesStore? preferencesStore = null)
        {
            this.currentUser = currentUser;
            this.people = people;
            this.auditTrail = auditTrail;
            this.listing = listing;
            this.grantedAccess = grantedAccess;
            this.grants = grants;
            this.deactivation = deactivation;
            this.deactivations = deactivations;
            this.register = register;
            this.preferences = preferences;
            this.preferencesStore = preferencesStore;
        }

        /// <summary>Reads <paramref name="person"/>'s detail — the current user's permission or the granted-access settings gates the reading; an unknown identity is a not-found.</summary>
        public async Task<Result<PersonOutput>> ExecuteAsync(UserIdentity person, CancellationToken cancellationToken = default)
        {
            // A null identity throws here, before anything is audited.
            ArgumentNullException.ThrowIfNull(person);
            var subject = AuditSubject.Of(PeopleSubject.PersonKind, person.Value);

            // Rights exist only when both the registration and the store are present; null rights
            // count as managing nothing, both at the gate and for the editor flag.
            var rights = grantedAccess is not null && grants is not null
                ? new GrantingRights(grantedAccess, currentUser)
                : null;
            var listingViewer = listing is not null && currentUser.HasPermission(listing.MayList);

            // This code is resolved before the permission check, so a host with neither
            // registration throws InvalidOperationException even for a user who would be refused.
            // The listing's code wins over the granted-access one.
            var notPermittedCode = listing?.NotPermittedCode ?? grantedAccess?.NotPermittedCode ?? throw new InvalidOperationException(
                "Call AddMisadexGrantedAccess or AddMisadexPeopleList, which say who may read the people.");

            // Either route is enough: the listing permission, or rights that cover at least one
            // area.
            if (!listingViewer && rights?.Any != true)
            {
                var noRead = ResultError.Unauthorized(
                    notPermittedCode,
                    "The current user does not hold the permission required to read a person.");
                return await RefusedAsync(subject, noRead, cancellationToken);
            }

            // In this form, whether one person's access is shown depends on the current user's management of them — held and grantable.
            var editor = rights?.Any == true;
            // Only editors read the grant. For a listing viewer the grant stays null, so that
            // viewer finds a person missing from the known people only through a deactivation
            // record.
            var readGrant = editor ? await grants!.ReadAsync(person, cancellationToken) : null;
            var deactivationRecord = deactivations is null
                ? null
                : await deactivations.ReadAsync(person, cancellationToken);
            var registered = register is null
                ? null
                : await register.ReadAsync(person, cancellationToken);
            var known = await people.FindAsync(person, cancellationToken);

            // A person the access-rights settings name, or one who is deactivated, is one the application knows,
            // even where nothing lists them.
            known ??= readGrant is not null || deactivationRecord is not null
                ? new KnownPerson(person, readGrant?.Name ?? deactivationRecord?.Name ?? person.Value)
                : null;

            // An unknown person goes through the shared refusal path, so the audit records the
            // not-found code "People.NotKnown".
            if (known is null)
            {
                var unknownError = ResultError.NotFound(
                    "People.NotKnown",
                    $"'{person}' is not a person the application knows.");
                return await RefusedAsync(subject, unknownError, cancellationToken);
            }

            // When no settings are stored, the defaults apply. For non-editors the settings are
            // not read at all.
            var settings = editor
                ? await grants!.ReadSettingsAsync(cancellationToken) ?? GrantedAccessSettings.Default
                : GrantedAccessSettings.Default;
            var declared = grantedAccess?.Profiles;
            // With no grant the held set is empty, so Profiles and UnknownProfiles stay empty even
            // for an editor.
            var held = readGrant?.Profiles ?? new HashSet<string>();
            // Profiles keep the declared order, filtered to profiles that are both held and
            // covered; for example, held {"A","B"} with rights covering only A gives [A].
            // UnknownProfiles lists held names that match no declared profile, sorted ordinally,
            // and only administrators see them.
            var output = new PersonOutput(
                known,
                FirstSeen: registered?.FirstSeen,
                LastSeen: registered?.LastSeen,
                Deactivation: deactivationRecord,
                Profiles: editor
                    ? new List<AccessProfile>(declared!.All.Where(profile => held.Contains(profile.Name) && rights!.Covers(profile.Name)))
                    : Array.Empty<AccessProfile>(),
                UnknownProfiles: editor && rights!.IsAdministrator
                    ? new List<string>(held.Where(name => declared!.Find(name) is null).Order(StringComparer.Ordinal))
                    : Array.Empty<string>(),
                Areas: editor ? rights!.Areas : Array.Empty<AccessArea>(),
                Grantable: editor ? rights!.Grantable(settings.SupersMayGrantSuper) : Array.Empty<AccessProfile>(),
                ShowsAccess: editor,
                IsAdministrator: rights?.IsAdministrator ?? false,
                KeepsDeactivations: deactivation is not null && deactivations is not null,
                KnowsSeen: register is not null,
                MayDeactivate: deactivation is not null && currentUser.HasPermission(deactivation.MayDeactivate),
                IsReader: person == currentUser.EffectiveIdentity);

            // Without both the preferences registration and its store, the preference members keep
            // the record's defaults. A person may always change their own preferences; changing
            // someone else's needs MayChangeOthers.
            if (preferences is not null && preferencesStore is not null)
            {
                output = output with
                {
                    KeepsPreferences = true,
                    Preferences = await preferencesStore.ReadAsync(person, cancellationToken),
                    MayChangePreferences = person == currentUser.EffectiveIdentity || currentUser.HasPermission(preferences.MayChangeOthers),
                };
            }

            // The success is audited only after every read has finished, so if a store throws, no
            // audit entry is written.
            await auditTrail.PerformedAsync(Operation, subject, cancellationToken);
            return Result<PersonOutput>.Success(output);
        }

        /// <summary>
        /// The shared refusal path: it audits the refusal with the error's code, then returns the
        /// failure.
        /// </summary>
        private async Task<Result<PersonOutput>> RefusedAsync(AuditSubject subject, ResultError error, CancellationToken cancellationToken)
        {
            await auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<PersonOutput>.Failure(error);
        }
    }
}
