using Misadex.Application.Security;

namespace Misadex.Application.People;

/// <summary>The people known to sign in, and one of them by the identity they sign in with.</summary>
public interface IKnownPeople
{
    /// <summary>Everyone, each once, however often they signed in.</summary>
    Task<IReadOnlyList<KnownPerson>> ListAsync(CancellationToken ct = default);

    /// <summary>The person by their <i>immutable</i> identity — not the username, which is mutable.
    /// <see langword="null"/> when they never have signed in.</summary>
    Task<KnownPerson?> FindAsync(UserIdentity identity, CancellationToken ct = default);
}
