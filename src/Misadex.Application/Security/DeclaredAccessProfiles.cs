namespace Misadex.Application.Security;

/// <summary>
/// The space of permission profiles the application declares: the administrator's super and the
/// profiles declared in each <see cref="AccessArea"/>.
/// </summary>
public sealed class DeclaredAccessProfiles
{
    private readonly Dictionary<string, AccessProfile> _byName;
    private readonly Dictionary<string, AccessArea> _areaOf;

    /// <summary>Declares the areas over an administrator.</summary>
    /// <param name="administrator">The administrator's super, the holder of the permission over every area's super.</param>
    /// <param name="areas">The areas the application is divided into.</param>
    /// <exception cref="ArgumentException">When an area is null, when the administrator does not carry
    /// exactly one permission, when two areas share a name, when two declared profiles do, when a profile
    /// of the areas carries the administrator's permission, or when two areas declare the same permission
    /// over an area's members.</exception>
    public DeclaredAccessProfiles(AccessProfile administrator, params IEnumerable<AccessArea> areas)
    {
        ArgumentNullException.ThrowIfNull(administrator);
        ArgumentNullException.ThrowIfNull(areas);

        var declared = areas.ToList();
        if (declared.Contains(null!))
        {
            throw new ArgumentException("A declared access area is never null.", nameof(areas));
        }

        // The administrator carries the right to grant anywhere and nothing else.
        if (administrator.Permissions.Count is not 1)
        {
            throw new ArgumentException(
                $"The administrator profile '{administrator.Name}' carries {administrator.Permissions.Count} " +
                "permissions; it carries the right to grant anywhere and nothing else.", nameof(administrator));
        }

        // Single cannot throw here: the count was just checked to be exactly 1.
        var mayGrantAnywhere = administrator.Permissions.Single();

        // Names are compared ordinally, so "Sales" and "sales" are two different areas.
        var namedTwice = declared.GroupBy(area => area.Name, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (namedTwice is not null)
        {
            throw new ArgumentException("Two access areas are declared with the name '" + namedTwice.Key + "'.",
                nameof(areas));
        }

        // The administrator is put first, so All starts with it and the name check below also
        // keeps any area profile from taking the administrator's name.
        var profiles = new List<AccessProfile> { administrator };
        profiles.AddRange(declared.SelectMany(area => area.All));

        // This uniqueness is what lets _byName and _areaOf be built with ToDictionary below
        // without a duplicate key throwing.
        var namedAlike = profiles.GroupBy(profile => profile.Name, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (namedAlike is not null)
        {
            throw new ArgumentException("Two access profiles are declared with the name '" + namedAlike.Key + "'.",
                nameof(areas));
        }

        // Only the administrator carries the right to grant anywhere.
        var grantsAnywhere = declared.SelectMany(area => area.All)
            .FirstOrDefault(profile => profile.Carries(mayGrantAnywhere));
        if (grantsAnywhere is not null)
        {
            throw new ArgumentException(
                $"The access profile '{grantsAnywhere.Name}' carries '{mayGrantAnywhere}', the administrator's " +
                "right to grant anywhere.", nameof(areas));
        }

        // Each area's right to grant must be its own; two areas declaring the same permission are
        // refused, compared by Permission's own equality.
        var grantedTwice = declared.GroupBy(area => area.MayGrant).FirstOrDefault(group => group.Count() > 1);
        if (grantedTwice is not null)
        {
            throw new ArgumentException(
                $"The access areas {string.Join(" and ", grantedTwice.Select(area => "'" + area.Name + "'"))} " +
                $"share '{grantedTwice.Key}' as their right to grant.", nameof(areas));
        }

        Administrator = administrator;
        MayGrantAnywhere = mayGrantAnywhere;
        Areas = declared;
        All = profiles;
        _byName = profiles.ToDictionary(profile => profile.Name, StringComparer.Ordinal);
        // Only area members are mapped, so AreaOf returns null for the administrator.
        _areaOf = declared.SelectMany(area => area.All.Select(profile => (profile.Name, area))).ToDictionary(
            pair => pair.Name, pair => pair.area, StringComparer.Ordinal);
    }

    /// <summary>The administrator's super, the holder of the permission over every area's super.</summary>
    public AccessProfile Administrator { get; }

    /// <summary>The administrator's permission, which the profiles of the areas do not carry.</summary>
    public Permission MayGrantAnywhere { get; }

    /// <summary>The areas the application is divided into.</summary>
    public IReadOnlyList<AccessArea> Areas { get; }

    /// <summary>The administrator's super, then the supers and the profiles of the areas.</summary>
    public IReadOnlyList<AccessProfile> All { get; }

    /// <summary>The declared profile under <paramref name="name"/>, or <see langword="null"/> when none.</summary>
    public AccessProfile? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The area declaring <paramref name="name"/>, or <see langword="null"/> when none declares it.</summary>
    public AccessArea? AreaOf(string name) => _areaOf.GetValueOrDefault(name);

    /// <summary>Whether any of the declared profiles under <paramref name="names"/> carries
    /// <paramref name="permission"/>; names unknown to the space are carried by none of them.</summary>
    /// <param name="names">The names of the profiles, as granted.</param>
    /// <param name="permission">The permission looked for.</param>
    public bool AnyCarries(IEnumerable<string> names, Permission permission)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(permission);

        // Find gives null for an unknown name and "is true" turns that into false; an empty list
        // of names gives false.
        return names.Any(name => Find(name)?.Carries(permission) is true);
    }
}
