using Misadex.Application.Results;

namespace Misadex.Application.Failures;

/// <summary>What to say when something could not be done, one step removed from the language it is
/// said in.</summary>
public interface IFailureText
{
    /// <summary>The general words, when nothing more specific can be said.</summary>
    string GeneralText { get; }

    /// <summary>What to say about <paramref name="error"/> in the caller's language: the error's own
    /// words where it has a person-facing statement, and the general words where there is none.</summary>
    /// <remarks>Never cites the error's message: that is written for whoever developed the operation,
    /// and a person reading it can do nothing with it and should not have to.</remarks>
    string TextFor(ResultError error);
}
