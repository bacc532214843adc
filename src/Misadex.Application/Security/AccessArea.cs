namespace Misadex.Application.Security;

/// <summary>
/// A declared area of the application: an application or a module, with its own super and the
/// profiles declared in it.
/// </summary>
/// <remarks>
/// The area's super carries <see cref="MayGrant"/>, the right to grant over the area's members; no
/// other profile declared in the area carries it.
/// </remarks>
public sealed class AccessArea
{
    /// <summary>Declares an area: its name, its own super over its members, the permission its super
    /// carries that lets its members grant, and the profiles declared in it.</summary>
    /// <param name="name">The area's name, recorded in its members' names.</param>
    /// <param name="super">The area's own super, over the area and every member of it.</param>
    /// <param name="mayGrant">The permission over the area's members' grants, which the super carries.</param>
    /// <param name="profiles">The profiles declared in the area.</param>
    /// <exception cref="ArgumentException">When the super does not carry <paramref name="mayGrant"/>,
    /// when a profile carries it, or when a profile is null.</exception>
    public AccessArea(string name, AccessProfile super, Permission mayGrant,
        params IEnumerable<AccessProfile> profiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(super);
        ArgumentNullException.ThrowIfNull(mayGrant);
        ArgumentNullException.ThrowIfNull(profiles);

        // Materialised once so the null check, the search for the right to grant and the stored
        // list all see the same profiles, even when the caller passes a lazy sequence.
        var declared = profiles.ToList();
        if (declared.Contains(null!))
        {
            throw new ArgumentException("The access area '" + name + "' names a profile that is null.", nameof(profiles));
        }

        // The super is checked after the null checks so that an area with a missing super or null
        // profile is refused before any permission is looked at.
        if (!super.Carries(mayGrant))
        {
            throw new ArgumentException(
                $"The super of the access area '{name}', '{super.Name}', does not carry '{mayGrant}', " +
                "the area's right to grant.", nameof(super));
        }

        // This runs only after the null check above, so Carries is never called on a null profile.
        var carried = declared.FirstOrDefault(profile => profile.Carries(mayGrant));
        if (carried is not null)
        {
            throw new ArgumentException(
                $"The access profile '{carried.Name}' carries '{mayGrant}', the right to grant in " +
                $"'{name}', which only the area's super carries.", nameof(profiles));
        }

        Name = name;
        Super = super;
        MayGrant = mayGrant;
        Profiles = declared;
        // The super comes first, then the profiles in declared order; the super is not in
        // Profiles, only in All.
        All = [super, .. declared];
    }

    /// <summary>The area's name, recorded in its members' names.</summary>
    public string Name { get; }

    /// <summary>The area's own super, over the area and every member of it.</summary>
    public AccessProfile Super { get; }

    /// <summary>The permission its super carries that lets its members grant.</summary>
    public Permission MayGrant { get; }

    /// <summary>The profiles declared in the area.</summary>
    public IReadOnlyList<AccessProfile> Profiles { get; }

    /// <summary>The area's own super and its profiles.</summary>
    public IReadOnlyList<AccessProfile> All { get; }

    /// <inheritdoc/>
    public override string ToString() => Name;
}
