namespace Misadex.Application.Audit;

/// <summary>
/// Marks a contract whose reads are not audited, with the reason why.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class UnauditedReadAttribute(string? reason = null) : Attribute
{
    /// <summary>
    /// Null when none was given. Not inherited: each derived class must carry its own.
    /// </summary>
    public string? Reason { get; } = reason;
}
