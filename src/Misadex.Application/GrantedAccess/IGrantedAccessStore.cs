/*
 * Reads, lists, saves and removes each person's access grant, and separately reads and saves the
 * settings for granted access as a whole.
 */
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

public interface IGrantedAccessStore
{
    /// <summary>How <paramref name="person"/> is granted.</summary>
    Task<AccessGrant> ReadAsync(UserIdentity person, CancellationToken ct = default);

    Task<IReadOnlyList<AccessGrant>> ListAsync(CancellationToken ct = default);

    Task SaveAsync(AccessGrant grant, CancellationToken ct = default);

    /// <summary>Removes what is kept about <paramref name="person"/>.</summary>
    Task RemoveAsync(UserIdentity person, CancellationToken ct = default);

    /// <summary>
    /// The settings have their own read and save, apart from any one person's grant.
    /// </summary>
    Task<GrantedAccessSettings> ReadSettingsAsync(CancellationToken ct = default);

    Task SaveSettingsAsync(GrantedAccessSettings settings, CancellationToken ct = default);
}
