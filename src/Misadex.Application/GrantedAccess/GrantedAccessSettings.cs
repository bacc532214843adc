using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// The catalogue's settings, beyond the profiles it is given.
/// </summary>
/// <param name="SupersMayGrantSuper">
/// Whether superusers may grant superuser to further users. Off by default.
/// </param>
/// <param name="ChangedBy">
/// Who last changed the settings.
/// </param>
/// <param name="ChangedAt">When changed last.</param>
/// <param name="ChangedByName">
/// The name of its last editor.
/// </param>
public sealed record GrantedAccessSettings(
    bool SupersMayGrantSuper,
    UserIdentity? ChangedBy = null,
    DateTimeOffset? ChangedAt = null,
    string? ChangedByName = null)
{
    /// <summary>Nothing changed yet: superusers may not grant superuser.</summary>
    public static GrantedAccessSettings Default { get; } = new(false, null, null);
}
