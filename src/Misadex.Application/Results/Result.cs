/*
 * Reports the outcome of an operation that returns no value. Success has an empty error list, and
 * failure has a non-empty list checked by ResultFailures.
 */
namespace Misadex.Application.Results;

using System.Collections.Generic;

public sealed class Result
{
    private Result()
    {
        IsSuccess = true;
        Errors = [];
    }

    private Result(IReadOnlyList<ResultError> errors)
    {
        IsSuccess = false;
        // Indexing is safe because ResultFailures rejects an empty error list.
        Error = errors[0];
        Errors = errors;
    }

    public bool IsSuccess { get; }

    public ResultError? Error { get; }

    public IReadOnlyList<ResultError> Errors { get; }

    public static Result Success()
        => new Result();

    public static Result Failure(ResultError error)
        => new Result(ResultFailures.One(error));

    public static Result Failure(IEnumerable<ResultError> errors)
        => new Result(ResultFailures.Several(errors));
}
