using Misadex.Application.People;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// The current user as granted access knows them - the signed-in principal together with what that access recorded.
/// </summary>
public sealed class GrantedAccessUser : ICurrentUser
{
    private readonly ICurrentPrincipal _principal;
    private readonly GrantedAccessSnapshot _snapshot;
    private readonly DeclaredAccessProfiles _profiles;
    private readonly GrantedAccessUserSettings _settings;
    private readonly DeactivationSnapshot? _deactivations;
    private readonly IReadOnlyList<ISignInPermissions> _signInPermissions;

    public GrantedAccessUser(
        ICurrentPrincipal principal,
        GrantedAccessSnapshot snapshot,
        DeclaredAccessProfiles profiles,
        GrantedAccessUserSettings settings,
        IEnumerable<ISignInPermissions> signInPermissions,
        DeactivationSnapshot? deactivations = null)
    {
        _principal = principal;
        _snapshot = snapshot;
        _profiles = profiles;
        _settings = settings;
        _deactivations = deactivations;
        // Copied once so every HasPermission call reuses the same answers instead of
        // re-enumerating the injected sequence.
        _signInPermissions = signInPermissions.ToArray();
    }

    /// <inheritdoc />
    public UserIdentity EffectiveIdentity =>
        new(Identity ?? throw new InvalidOperationException(
            $"Nobody is signed in with a '{_settings.IdentityClaim}' claim, so there is nobody to name."));

    /// <inheritdoc />
    public string? EffectiveName => Name;

    /// <inheritdoc />
    public UserIdentity ActingIdentity => EffectiveIdentity;

    /// <inheritdoc />
    public string? ActingName => Name;

    /// <inheritdoc />
    public bool HasPermission(Permission permission)
    {
        ArgumentNullException.ThrowIfNull(permission);

        var user = _principal.Principal;
        var identity = Identity;
        // A principal with no identity claim, or a deactivated one, holds nothing at all. This
        // includes what sign-in permissions would otherwise grant, because the check comes before
        // both sources.
        if (user is null || identity is null || IsDeactivatedIdentity(identity))
        {
            return false;
        }

        // Sign-in permissions are asked first. The profiles, with their snapshot lookup and
        // bootstrap rules, are only worked out when none of them holds the permission.
        return _signInPermissions.Any(answer => answer.Holds(user, permission))
            || _profiles.AnyCarries(ProfilesOf(user, new UserIdentity(identity)), permission);
    }

    /// <inheritdoc />
    public IReadOnlySet<string> Profiles
    {
        get
        {
            var user = _principal.Principal;
            var identity = Identity;
            return user is null || identity is null || IsDeactivatedIdentity(identity)
                ? new HashSet<string>()
                : ProfilesOf(user, new UserIdentity(identity));
        }
    }

    /// <summary>Whether this person's sign-in is deactivated.</summary>
    public bool IsDeactivated => Identity is { } identity && IsDeactivatedIdentity(identity);

    /// <summary>
    /// Without a deactivation snapshot nobody counts as deactivated.
    /// </summary>
    private bool IsDeactivatedIdentity(string identity) =>
        _deactivations?.IsDeactivated(new UserIdentity(identity)) ?? false;

    /// <summary>
    /// The profiles a signed-in person carries - those recorded against their sign-in and those the bootstrap rules
    /// give them - the only place the permissions they hold are determined from.
    /// </summary>
    private IReadOnlySet<string> ProfilesOf(System.Security.Claims.ClaimsPrincipal user, UserIdentity identity)
    {
        // Profile names compare ordinally, so "Admin" and "admin" are two different profiles.
        var profiles = new HashSet<string>(_snapshot.ProfilesOf(identity), StringComparer.Ordinal);
        // Bootstrap rules add profiles even when nothing is stored for the person. The set absorbs
        // a profile given both ways.
        profiles.UnionWith(_settings.Bootstrap.Where(rule => rule.Gives(user)).Select(rule => rule.Profile));
        return profiles;
    }

    /// <summary>
    /// A claim that is present but empty counts as no identity, the same as a missing claim.
    /// </summary>
    private string? Identity => _principal.Principal?.FindFirst(_settings.IdentityClaim)?.Value is { Length: > 0 } value
        ? value
        : null;

    /// <summary>
    /// Unlike Identity, an empty name claim is passed through as it is.
    /// </summary>
    private string? Name => _principal.Principal?.FindFirst(_settings.NameClaim)?.Value;
}

/// <summary>
/// The settings that govern who counts as signed in in a granted-access application.
/// </summary>
public sealed class GrantedAccessUserSettings
{
    /// <summary>The claim in Microsoft Entra's token that holds the object identifier of the signed-in person.</summary>
    public const string EntraObjectIdClaim = "http://schemas.microsoft.com/identity/claims/objectidentifier";

    /// <summary>The claim in a token that identifies who someone is; Entra's object identifier by default.</summary>
    public string IdentityClaim { get; set; } = EntraObjectIdClaim;

    /// <summary>The claim in a token that names who someone is; "name" by default.</summary>
    public string NameClaim { get; set; } = "name";

    /// <summary>Rules that give profiles regardless of what is stored, read from configuration.</summary>
    public IList<BootstrapRule> Bootstrap { get; } = [];

    /// <summary>
    /// How often the recorded grants are re-read so their reconciliation with the code is kept up to date. A grant
    /// recorded while the application runs takes effect within this, and code that declares a new grant takes effect
    /// within it too. Defaults to every five minutes.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = GrantedAccessRefresh.Default.Interval;
}
