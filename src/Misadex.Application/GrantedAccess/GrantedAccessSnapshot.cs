using Misadex.Application.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// The freshest read of the catalogue this process has copies of, shared by every request
/// handled.
/// </summary>
/// <param name="scopes">Creates the short scope a refresh opens its store in.</param>
/// <param name="time">The clock.</param>
/// <param name="refresh">
/// How long a copy is believed before the catalogue is read again.
/// </param>
public sealed class GrantedAccessSnapshot(
    IServiceScopeFactory scopes, TimeProvider time, GrantedAccessRefresh refresh)
{
    /// <summary>Guards the copies, shared by every request handled.</summary>
    private readonly Lock _gate = new();

    /// <summary>The copies, empty until first read. Read and rebuilt under <see cref="_gate"/>.</summary>
    private Dictionary<UserIdentity, AccessGrant> _grants = [];

    /// <summary>When the copies were read, none until the first read.</summary>
    private DateTimeOffset? _readAt;

    /// <summary>The Granted Access profiles a single person holds.</summary>
    /// <param name="person">The person whose rights are asked.</param>
    /// <returns>The profiles granted, none where the person holds no grant.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="person"/> is <see langword="null"/>.</exception>
    public IReadOnlySet<string> ProfilesOf(UserIdentity person)
    {
        ArgumentNullException.ThrowIfNull(person);
        using (_gate.EnterScope())
        {
            // Rereads when never read or once the age reaches the interval: with 30 seconds, a
            // copy read at 12:00:00 is reread at 12:00:30. A zero interval rereads every call.
            if (_readAt is not { } at || time.GetUtcNow() - at >= refresh.Interval)
            {
                // Read under the lock, so concurrent requests wait for one read; if it throws,
                // copies and stamp stay and the next call retries.
                _grants = ReadAll();
                _readAt = time.GetUtcNow();
            }
            return _grants.TryGetValue(person, out AccessGrant? grant)
                ? grant.Profiles
                : new HashSet<string>();
        }
    }

    /// <summary>
    /// A grant was saved, so the copies take it in.
    /// </summary>
    /// <param name="grant">The grant saved.</param>
    internal void Saved(AccessGrant grant)
    {
        using (_gate.EnterScope())
        {
            // Replaces any earlier grant but leaves the read time, so the next timed reread still
            // takes the store's view.
            _grants[grant.Person] = grant;
        }
    }

    /// <summary>A person's grants were removed, so the copies forget them.</summary>
    /// <param name="person">The person whose grants were removed.</param>
    internal void Removed(UserIdentity person)
    {
        using (_gate.EnterScope())
        {
            _grants.Remove(person);
        }
    }

    /// <summary>
    /// Reads the whole catalogue once.
    /// </summary>
    /// <returns>Every grant in the store, keyed by the person it is given to.</returns>
    /// <remarks>
    /// A short scope of its own, opened, used and disposed here.
    /// Called only under <see cref="_gate"/>: the read is blocking, and waits do not overlap.
    /// </remarks>
    private Dictionary<UserIdentity, AccessGrant> ReadAll()
    {
        using IServiceScope scope = scopes.CreateScope();
        IGrantedAccessStore store = scope.ServiceProvider.GetRequiredService<IGrantedAccessStore>();
        // Task.Run keeps the blocking wait off the caller's synchronization context, so
        // continuations never need the waiting thread.
        IReadOnlyList<AccessGrant> grants = Task.Run(() => store.ListAsync()).GetAwaiter().GetResult();
        // A person listed twice throws here, leaving the previous copies in place.
        return grants.ToDictionary(grant => grant.Person);
    }

}
