namespace Misadex.Application.Security;

/// <summary>
/// A declared profile of permissions: a name, the permissions it carries, and the kinds of user it suits.
/// </summary>
public sealed class AccessProfile
{
    /// <summary>Declares a profile: a name and the permissions it carries.</summary>
    /// <param name="name">The profile's name, recorded in the grants of it.</param>
    /// <param name="permissions">The permissions the profile carries.</param>
    public AccessProfile(string name, params IEnumerable<Permission> permissions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(permissions);

        // A permission named twice is kept once.
        var declared = permissions.ToHashSet();
        if (declared.Contains(null!))
        {
            throw new ArgumentException("The access profile '" + name + "' names a permission that is null.",
                nameof(permissions));
        }

        Name = name;
        Permissions = declared;
    }

    /// <summary>The profile's name, recorded in the grants of it.</summary>
    public string Name { get; }

    /// <summary>The permissions the profile carries.</summary>
    public IReadOnlySet<Permission> Permissions { get; }

    /// <summary>The kinds of user the profile suits, as declared; empty for one any kind of user uses.</summary>
    public IReadOnlySet<Permission> UserKinds { get; init
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checked in the init accessor, so a profile built with an object initializer is validated
        // too; when no value is given, the empty default stands.
        if (value.Contains(null!))
        {
            throw new ArgumentException("The access profile '" + Name + "' names a user kind that is null.",
                nameof(value));
        }

        field = value;
    } } = new HashSet<Permission>();

    /// <summary>Whether the profile suits an account carrying <paramref name="kinds"/>.</summary>
    /// <param name="kinds">The kinds the account carries.</param>
    /// <returns>Whether the profile is declared to be used by any kind of user, or by a kind the account
    /// carries.</returns>
    public bool Admits(IReadOnlySet<Permission> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        // An empty UserKinds admits every account, even one carrying no kinds; otherwise the
        // account needs at least one kind in common with the profile.
        return UserKinds.Count is 0 || UserKinds.Overlaps(kinds);
    }

    /// <summary>Whether the profile carries a permission, without any regard to a grantor.</summary>
    public bool Carries(Permission permission) => Permissions.Contains(permission);

    /// <inheritdoc/>
    public override string ToString() => Name;
}
