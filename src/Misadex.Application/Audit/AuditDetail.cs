namespace Misadex.Application.Audit;

/// <summary>One member of one change.</summary>
/// <remarks>
/// A change names its members rather than dumping the record; how members are chosen falls to
/// <see cref="AuditChanges{TRecord}"/>.
/// </remarks>
public sealed record AuditDetail(string Member, AuditValue? Before, AuditValue? After, bool Secret = false);
