namespace Misadex.Application.Persistence;

/// <summary>What came of a <c>Save</c>. A conflict and a gone are not one thing: the view of the
/// first is the record in its present state, that of the second is not.</summary>
public enum SaveOutcome
{
    /// <summary>The version they edited is the one in storage, and they have replaced it.</summary>
    Saved,

    /// <summary>A newer version has been saved meanwhile, since they read theirs.</summary>
    Conflict,

    /// <summary>Nothing to save to: what was edited is not there any more.</summary>
    Gone,
}
