namespace Misadex.Application.People;

using System.Collections.ObjectModel;

/// <summary>
/// What the sign-in register reads from a sign-in, and how long a noted sighting is left
/// alone for.
/// </summary>
public sealed class SignInRegisterSettings
{
    /// <summary>
    /// The claim Entra ID carries a person's object id in.
    /// </summary>
    public const string EntraObjectIdClaim = "http://schemas.microsoft.com/identity/claims/objectidentifier";

    /// <summary>
    /// The claim that says who somebody is.
    /// </summary>
    public string IdentityClaim { get; set; } = EntraObjectIdClaim;

    /// <summary>
    /// The claim the person's name is read from.
    /// </summary>
    public string? NameClaim { get; set; }

    /// <summary>
    /// The claims the person's user name is read from, in the order of preference.
    /// </summary>
    public IList<string> UserNameClaims { get; } =
        new Collection<string>(["preferred_username", "upn", "oid", "unique_name", "name"]);

    /// <summary>
    /// How long ago somebody must already have been seen for a new sighting to be worth saving.
    /// </summary>
    public TimeSpan SeenInterval { get; set; } = TimeSpan.FromHours(1);
}
