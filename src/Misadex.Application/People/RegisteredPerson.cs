using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// A human the host has seen sign in, with the first and the last time it saw them.
    /// </summary>
    /// <param name="Identity">The host's identity for the person.</param>
    /// <param name="Name">The name as the person chooses to be said, when they have one.</param>
    /// <param name="UserName">The account's user name, when the session held one.</param>
    /// <param name="FirstSeen">When the host first saw them.</param>
    /// <param name="LastSeen">When the host last saw them.</param>
    public sealed record RegisteredPerson(UserIdentity Identity, string? Name, string? UserName,
        DateTimeOffset FirstSeen, DateTimeOffset LastSeen)
    {
        /// <summary>
        /// The same person as a <see cref="KnownPerson"/>: the chosen name with the user name
        /// as detail when there is a name, else the user name, else the identity itself.
        /// </summary>
        public KnownPerson AsKnownPerson() =>
            Name is null ? new KnownPerson(Identity, UserName ?? Identity.Value) : new KnownPerson(Identity, Name, UserName);
    }
}
