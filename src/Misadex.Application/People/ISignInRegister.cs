using Misadex.Application.Security;

namespace Misadex.Application.People;

/// <summary>The register of sign-ins, append-only.</summary>
public interface ISignInRegister
{
    /// <summary>Records one sign-in attempt. <paramref name="at"/> is the server's clock now.</summary>
    Task RecordAsync(SignIn signIn, DateTimeOffset at, CancellationToken ct = default);

    /// <summary>Every known person, each once, by the username they last signed in with: including the
    /// accounts since removed.</summary>
    Task<IReadOnlyList<RegisteredPerson>> ListAsync(CancellationToken ct = default);

    /// <summary>The registered person who signed in with <paramref name="identity"/>.</summary>
    Task<RegisteredPerson> ReadAsync(UserIdentity identity, CancellationToken ct = default);
}
