using System.Threading;

using Misadex.Application.GrantedAccess;
using Misadex.Application.Security;

using Microsoft.Extensions.DependencyInjection;

namespace Misadex.Application.People
{
    /// <summary>
    /// The held, host-shared read of who is deactivated. One process reads the table for
    /// everyone, so a deactivation reaches every caller inside a refresh interval.
    ///
    /// Every call compares the clock to the last read and renews on first use and at most
    /// once per <see cref="GrantedAccessRefresh.Interval"/> after; calls made during a
    /// renewal wait for it, and the set swaps whole. A deactivation recorded on this host is
    /// reflected at once — the recording call patches the held set synchronously — and
    /// elsewhere within the interval.
    /// </summary>
    public sealed class DeactivationSnapshot
    {
        private readonly IServiceScopeFactory scopes;
        private readonly TimeProvider time;
        private readonly GrantedAccessRefresh refresh;
        private readonly Lock _gate = new();
        private HashSet<UserIdentity> _deactivated = [];
        private DateTimeOffset? _readAt;

        /// <summary>The snapshot over the deactivation table <paramref name="scopes"/> reaches.</summary>
        public DeactivationSnapshot(IServiceScopeFactory scopes, TimeProvider time, GrantedAccessRefresh refresh)
        {
            this.scopes = scopes;
            this.time = time;
            this.refresh = refresh;
        }

        /// <summary>Whether <paramref name="person"/> should stop working — a calling thread, never an await.</summary>
        public bool IsDeactivated(UserIdentity person)
        {
            ArgumentNullException.ThrowIfNull(person);
            lock (_gate)
            {
                // Renews when nothing has been read yet or the interval has run out. With a
                // 30-second interval and a read at t, calls up to t+29s use the held set and a
                // call at t+30s reads again.
                if (_readAt is { } at && time.GetUtcNow() - at < refresh.Interval)
                {
                    return _deactivated.Contains(person);
                }

                // This read runs under the gate, so other callers wait for it rather than see a
                // half-filled set.
                _deactivated = ReadAll();
                _readAt = time.GetUtcNow();
                return _deactivated.Contains(person);
            }
        }

        /// <summary>Renews the held set from a scope of its own, on an awaited task.</summary>
        internal async Task<IReadOnlySet<UserIdentity>> ReadAsync(CancellationToken cancellationToken)
        {
            HashSet<UserIdentity> fresh;
            // Opens its own scope because the store is resolved per scope while this snapshot is
            // shared across the host.
            using (var scope = scopes.CreateScope())
            {
                var store = scope.ServiceProvider.GetRequiredService<IDeactivationStore>();
                // Built outside the gate so IsDeactivated is not held up for the awaited read.
                fresh = [];
                foreach (var person in (await store.ListAsync(cancellationToken)).Select(deactivation => deactivation.Person))
                {
                    fresh.Add(person);
                }
            }

            lock (_gate)
            {
                _deactivated = fresh;
                _readAt = time.GetUtcNow();
            }

            return fresh;
        }

        /// <summary>Patches an identity in so this host need not wait a refresh interval to see the record it just wrote.</summary>
        internal void Deactivated(UserIdentity person)
        {
            lock (_gate)
            {
                _deactivated.Add(person);
            }
        }

        /// <summary>Patches an identity out, per <see cref="Deactivated"/>.</summary>
        internal void Activated(UserIdentity person)
        {
            lock (_gate)
            {
                _deactivated.Remove(person);
            }
        }

        private HashSet<UserIdentity> ReadAll()
        {
            using var scope = scopes.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<IDeactivationStore>();
            var fresh = new HashSet<UserIdentity>();
            // Task.Run keeps ListAsync off the caller's synchronization context, so blocking on
            // its result cannot wait on a context this thread holds.
            foreach (var person in Task.Run(() => store.ListAsync()).GetAwaiter().GetResult().Select(deactivation => deactivation.Person))
            {
                fresh.Add(person);
            }

            return fresh;
        }
    }
}
