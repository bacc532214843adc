namespace Misadex.Application.Audit;

/// <summary>What came of an audited operation: performed, or refused before it could be.</summary>
/// <remarks>Recorded together with *why* when it was refused, because a refusal is itself an
/// action worth having in the trail, just not a change to anything.</remarks>
public enum AuditOutcome
{
    /// <summary>The operation was performed.</summary>
    Performed,

    /// <summary>The operation was refused before performing: the user lacked a permission.</summary>
    Refused,
}
