// The in-memory table keyed by person behind the stand-ins for the host's grants, deactivations, preferences
// and sign-in register. Used by the example and the tests.
using Misadex.Application.Security;

namespace Misadex.Application.Stubs;

/// <summary>One record a person, read back as it was saved; none for a person with nothing saved.</summary>
public abstract class InMemoryByPerson<TRecord>(Func<TRecord, UserIdentity> personOf) where TRecord : class
{
    private readonly Dictionary<UserIdentity, TRecord> records = [];

    public Task<TRecord> ReadAsync(UserIdentity person, CancellationToken ct = default)
    {
        lock (records) { return Task.FromResult(records.GetValueOrDefault(person)!); }
    }

    public Task<IReadOnlyList<TRecord>> ListAsync(CancellationToken ct = default)
    {
        lock (records) { return Task.FromResult<IReadOnlyList<TRecord>>([.. records.Values]); }
    }

    public Task SaveAsync(TRecord record, CancellationToken ct = default)
    {
        lock (records) { records[personOf(record)] = record; }
        return Task.CompletedTask;
    }

    public Task RemoveAsync(UserIdentity person, CancellationToken ct = default)
    {
        lock (records) { records.Remove(person); }
        return Task.CompletedTask;
    }
}
