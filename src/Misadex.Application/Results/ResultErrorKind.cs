namespace Misadex.Application.Results;

/// <summary>The kind of a failure, so an interface can decide how to report it without parsing the code.</summary>
/// <remarks>A small enumeration, not types of its own, because the kinds genuinely are alternatives of one
/// thing and nothing varies by kind: the code, the message and the detail carry what can differ.</remarks>
public enum ResultErrorKind
{
    /// <summary>The input is wrong: what a person can do something about, whether or not a field
    /// caused it.</summary>
    Validation,

    /// <summary>What was asked for is not there.</summary>
    NotFound,

    /// <summary>The user is not allowed to do this.</summary>
    Unauthorized,

    /// <summary>The request is fine but the data does not allow it (for example, a duplicate name).</summary>
    BusinessRule,

    /// <summary>The request conflicts with the data as it now stands.</summary>
    Conflict,
}
