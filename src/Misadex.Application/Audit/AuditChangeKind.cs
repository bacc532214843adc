namespace Misadex.Application.Audit;

/// <summary>What a change to a record's main content did, enough here to distinguish what is
/// deleted from what is restored.</summary>
public enum AuditChangeKind
{
    /// <summary>Created.</summary>
    Created,

    /// <summary>Its content was changed.</summary>
    Changed,

    /// <summary>Deleted: it disappeared.</summary>
    Deleted,

    /// <summary>Restored: it reappeared.</summary>
    Restored,

    /// <summary>Physically removed, with nothing to restore to.</summary>
    Purged,
}
