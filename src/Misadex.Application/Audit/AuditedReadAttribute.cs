namespace Misadex.Application.Audit;

/// <summary>Marks a class whose reads are audited.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class AuditedReadAttribute(string? reason = null) : Attribute
{
	/// <summary>Why the class is marked, which a reader would otherwise have to guess.</summary>
	public string? Reason { get; } = reason;
}
