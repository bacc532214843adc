namespace Misadex.Application.TrashCan;

/// <summary>What came of a restoration attempt: finished, or one of the two ways it can stop.</summary>
public enum TrashCanRestoreOutcome
{
    /// <summary>The set has been restored in full.</summary>
    Restored,

    /// <summary>The set could not be restored: there is nothing there to restore.</summary>
    Gone,

    /// <summary>The set could not be restored: one of its values is one already in its own place.</summary>
    IdTaken
}
