using Misadex.Application.Security;

namespace Misadex.Application.People;

/// <summary>Where deactivations are kept.</summary>
public interface IDeactivationStore
{
    /// <summary>What is said of <paramref name="person"/>: the <i>latest</i> run of their deactivation,
    /// or that they are active when there has been none, or their current one has ended.</summary>
    Task<Deactivation> ReadAsync(UserIdentity person, CancellationToken ct = default);

    /// <summary>Every deactivation, currently in force.</summary>
    Task<IReadOnlyList<Deactivation>> ListAsync(CancellationToken ct = default);

    /// <summary>Puts <paramref name="deactivation"/> in force, or changes how long the one in force lasts.</summary>
    Task SaveAsync(Deactivation deactivation, CancellationToken ct = default);

    /// <summary>Gives them access back, by removing what is kept about them in the person's current run.</summary>
    Task RemoveAsync(UserIdentity person, CancellationToken ct = default);
}
