using System.Security.Claims;

namespace Misadex.Application.GrantedAccess;

/// <summary>
/// A rule deciding that certain claim values grant a profile outright.
/// </summary>
/// <param name="Profile">The profile the claim grants.</param>
/// <param name="ClaimType">The claim that is read.</param>
/// <param name="Values">
/// The values that grant the profile.
/// </param>
public sealed record BootstrapRule(
    string Profile, string ClaimType, IReadOnlySet<string> Values)
{
    /// <summary>A rule naming one value of a claim.</summary>
    public static BootstrapRule Claim(string profile, string claimType, string value) =>
        new(profile, claimType, new HashSet<string>(StringComparer.Ordinal) { value });

    /// <summary>A rule naming several values of a claim.</summary>
    public static BootstrapRule Listed(
        string profile, string claimType, params IEnumerable<string> values) =>
        new(profile, claimType, values.ToHashSet(StringComparer.Ordinal));

    /// <summary>True when the person holds a claim of the rule's type with one of its values.</summary>
    /// <param name="user">The signed-in person.</param>
    /// <returns>True when the person is granted.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="user"/> is <see langword="null"/>.</exception>
    public bool Gives(ClaimsPrincipal user)
    {
        // Checked first, so a null user fails here rather than inside the claim search.
        ArgumentNullException.ThrowIfNull(user);
        // Every claim of the type is checked, since a person may hold several, and one matching
        // value is enough. Values compare by the set's comparer, ordinal from both factories; an
        // empty set never grants.
        return user.FindAll(ClaimType).Any(claim => Values.Contains(claim.Value));
    }
}
