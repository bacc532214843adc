using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// A human's identity together with how to name them: the <see cref="Name"/> to show
    /// and any further <see cref="Detail"/>.
    /// </summary>
    /// <param name="Identity">The host's identity for the person.</param>
    /// <param name="Name">The name to show for the person, when there is one.</param>
    /// <param name="Detail">Any further text, when there is some.</param>
    public sealed record KnownPerson(UserIdentity Identity, string? Name, string? Detail = null);
}
