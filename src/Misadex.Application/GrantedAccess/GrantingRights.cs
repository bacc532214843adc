using Misadex.Application.People;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// What the current user may grant and revoke, which is what they are given rather than a prescribed role. A user may
/// drive the grants of a profile only if a grant of theirs already carries the one permission that area names for
/// that - and the administrator may drive every one of them.
/// </summary>
internal sealed class GrantingRights
{
    /// <summary>
    /// Rights are worked out once, when the instance is built. A permission gained or lost later is
    /// not reflected in this instance.
    /// </summary>
    private readonly DeclaredAccessProfiles _declared;

    internal GrantingRights(GrantedAccessRegistration registration, ICurrentUser user)
    {
        _declared = registration.Profiles;
        // The administrator gets every declared area whether or not they hold each area's
        // MayGrant.
        IsAdministrator = user.HasPermission(registration.MayGrantAnywhere);
        // The filtered areas are copied into a list so Areas and Covers do not call HasPermission
        // again on every read.
        Areas = IsAdministrator
            ? _declared.Areas
            : new List<AccessArea>(_declared.Areas.Where(area => user.HasPermission(area.MayGrant))).AsReadOnly();
    }

    /// <summary>Whether the current user grants as the administrator.</summary>
    internal bool IsAdministrator { get; }

    /// <summary>The areas the current user may drive grants in - all of them for the administrator.</summary>
    internal IReadOnlyList<AccessArea> Areas { get; }

    /// <summary>Whether the current user may drive grants at all.</summary>
    internal bool Any => IsAdministrator || Areas.Count > 0;

    /// <summary>Whether the current user may do with the named profile whatever it is done with - grant it, revoke it.</summary>
    internal bool Covers(string profile) => IsAdministrator
        || (_declared.AreaOf(profile) is { } area && Areas.Contains(area));

    /// <summary>Whether the profile is an area's super while the current user is not the administrator.</summary>
    internal bool IsPassingTheSuperOn(AccessProfile profile) => !IsAdministrator
        && _declared.AreaOf(profile.Name) is { } area
        && ReferenceEquals(area.Super, profile);

    /// <summary>Everything the current user may grant, the administrator's profile first and then the areas' own.</summary>
    internal IReadOnlyList<AccessProfile> Grantable(bool supersMayGrantSuper)
    {
        var grantable = new List<AccessProfile>();
        // The administrator's profile is only grantable by the administrator, and it is listed
        // first.
        grantable.AddRange(IsAdministrator ? [_declared.Administrator] : []);
        grantable.AddRange(Areas.SelectMany(area => area.All)
            .Where(profile => supersMayGrantSuper || !IsPassingTheSuperOn(profile)));
        return grantable.AsReadOnly();
    }
}

/// <summary>
/// The grant and revoke checks shared by the operations. Each check returns the first refusal that
/// applies, or null.
/// </summary>
internal sealed class GrantingRules(
    GrantedAccessRegistration registration,
    ICurrentUser currentUser,
    IGrantedAccessStore store,
    IEnumerable<IGrantedAccessUserKinds> userKinds,
    DeactivationSnapshot? deactivations = null)
{
    /// <summary>Who grants, and within what.</summary>
    internal GrantingRights Rights { get; } = new(registration, currentUser);

    /// <summary>The refusal for a user who may not do the named thing with this access.</summary>
    internal ResultError NotPermitted(string what) =>
        ResultError.Unauthorized(
            registration.NotPermittedCode,
            $"The current user does not hold the permission required to {what} this access.",
            null);

    /// <summary>
    /// The refusal to hand out a profile, or <c>null</c> where it may be handed out - by which the administrator may
    /// grant everything and any other user only what their areas cover; where a profile's kinds are named, it may
    /// only go to someone who is of one of them; and where a profile is an area's super, it may only be granted by
    /// the administrator unless the settings let supers grant it.
    /// </summary>
    internal async Task<ResultError?> RefusalToGrantAsync(UserIdentity person, string profileName, CancellationToken cancellationToken)
    {
        var profile = registration.Profiles.Find(profileName);
        if (profile is null)
        {
            return ResultError.Validation(
                "GrantedAccess.UnknownProfile",
                $"No access profile is declared with the name '{profileName}'.",
                "Profile",
                new Dictionary<string, object?> { ["profile"] = profileName });
        }

        // Coverage is checked before the super and kind rules. A user outside the profile's areas
        // therefore always gets the not-permitted refusal.
        if (!Rights.Covers(profile.Name))
        {
            return NotPermitted("grant");
        }

        // Settings are only read when a non-administrator passes a super on. When nothing is
        // recorded, the defaults apply.
        if (Rights.IsPassingTheSuperOn(profile)
            && !((await store.ReadSettingsAsync(cancellationToken)) ?? GrantedAccessSettings.Default).SupersMayGrantSuper)
        {
            return ResultError.BusinessRule(
                "GrantedAccess.SuperByAdministratorOnly",
                $"Only the administrator grants '{profile.Name}', the super of its area.",
                new Dictionary<string, object?> { ["profile"] = profile.Name });
        }

        // A profile naming no user kinds admits anyone without consulting any kind source. Only
        // such profiles can raise the missing-registration exception.
        if (profile.UserKinds.Count > 0 && !profile.Admits(await KindsOfAsync(person, profile, cancellationToken)))
        {
            return ResultError.BusinessRule(
                "GrantedAccess.UserKindNotAdmitted",
                $"'{person}' is of no user kind that may hold '{profile.Name}'.",
                new Dictionary<string, object?> { ["profile"] = profile.Name });
        }

        return null;
    }

    /// <summary>
    /// The refusal to take a profile away from a person, or <c>null</c> where it may be taken away, which the
    /// administrator's own administration and the last stored administrator's are not.
    /// </summary>
    internal async Task<ResultError?> RefusalToRevokeAsync(
        UserIdentity person,
        AccessGrant? held,
        string profile,
        CancellationToken cancellationToken)
    {
        if (!Rights.Covers(profile))
        {
            return NotPermitted("revoke");
        }

        // This runs after coverage, so an uncovered user gets not-permitted whether or not the
        // person holds the profile.
        if (held is not { } grant || !grant.Profiles.Contains(profile))
        {
            return ResultError.NotFound(
                "GrantedAccess.NotHeld",
                $"'{person}' holds no access profile named '{profile}'.",
                new Dictionary<string, object?> { ["profile"] = profile });
        }

        var administrator = registration.Profiles.Administrator.Name;
        if (profile == administrator)
        {
            // Revoking one's own administration is refused even when other administrators exist.
            if (person == currentUser.EffectiveIdentity)
            {
                return ResultError.BusinessRule(
                    "GrantedAccess.OwnAdministration",
                    "An administrator cannot revoke their own administration.",
                    null);
            }

            // Revoking another administrator's administration needs at least one other active
            // administrator.
            if (!await Administrators.AnyOtherActiveAsync(person, registration, store, deactivations, cancellationToken))
            {
                return ResultError.BusinessRule(
                    "GrantedAccess.LastAdministrator",
                    "The last stored administrator's administration cannot be revoked.",
                    null);
            }
        }

        return null;
    }

    private async Task<IReadOnlySet<Permission>> KindsOfAsync(UserIdentity person, AccessProfile profile, CancellationToken cancellationToken)
    {
        // A profile that names kinds with no source registered is a setup error, so this throws
        // rather than returning a refusal.
        var sources = userKinds.ToList();
        if (sources.Count == 0)
        {
            throw new InvalidOperationException(
                $"The access profile '{profile.Name}' names the user kinds that may hold it, and no " +
                $"{nameof(IGrantedAccessUserKinds)} is registered to say which kinds a person is of.");
        }

        // A person is of every kind any source reports. The sources' answers are combined, not
        // overridden.
        var kinds = new HashSet<Permission>();
        foreach (var source in sources)
        {
            kinds.UnionWith(await source.KindsOfAsync(person, cancellationToken));
        }

        return kinds;
    }
}
