using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// Someone who has just signed in, with the <see cref="Name"/> they choose to be said
    /// and their <see cref="UserName"/>, when the sign-in held one.
    /// </summary>
    /// <param name="Identity">The host's identity for the person as it was authorised to.</param>
    /// <param name="Name">The name as the person chooses to be said, when they have one.</param>
    /// <param name="UserName">The account's user name, when the session held one.</param>
    public sealed record SignIn(UserIdentity Identity, string? Name, string? UserName);
}
