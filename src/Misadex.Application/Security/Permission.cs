/*
 * Wraps a permission name, rejecting null, empty or whitespace. Equality and ToString both use
 * that name.
 */
namespace Misadex.Application.Security;

public sealed record Permission
{
    public Permission(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }

    public override string ToString()
    {
        return Name;
    }
}
