/*
 * Wraps a user's identity string, rejecting null, empty or whitespace. Equality and ToString both
 * use that string.
 */
namespace Misadex.Application.Security;

public sealed record UserIdentity
{
    public UserIdentity(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        Value = value;
    }

    public string Value { get; }

    public override string ToString()
    {
        return Value;
    }
}
