using Misadex.Application.Results;

namespace Misadex.Application.Failures;

/// <summary>The words for a failure, one layer down.</summary>
public interface IFailureTextFallback
{
    /// <summary>The words for <paramref name="error"/> itself, or <c>null</c> when there are none here
    /// either, and the general words are all that is left there.</summary>
    /// <remarks>Never the error's own message, for the reason <see cref="IFailureText"/> gives.</remarks>
    string? TextFor(ResultError error);
}
