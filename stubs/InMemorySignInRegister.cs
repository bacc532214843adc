// Stands in for the host's sign-in register (ISignInRegister), in memory.
// Used by the example and the tests.
using Misadex.Application.People;

namespace Misadex.Application.Stubs;

/// <summary>Each person seen, once: first seen at their first sign-in, then named and seen as they sign in again.</summary>
public sealed class InMemorySignInRegister() : InMemoryByPerson<RegisteredPerson>(person => person.Identity), ISignInRegister
{
    public async Task RecordAsync(SignIn signIn, DateTimeOffset at, CancellationToken ct = default)
    {
        var known = await ReadAsync(signIn.Identity, ct);
        await SaveAsync(known is null
            ? new RegisteredPerson(signIn.Identity, signIn.Name, signIn.UserName, at, at)
            : known with { Name = signIn.Name, UserName = signIn.UserName ?? known.UserName, LastSeen = at }, ct);
    }
}
