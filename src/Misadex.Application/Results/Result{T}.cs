/*
 * Reports the outcome of an operation that yields a value of type T. Success holds a non-null
 * value and an empty error list, while failure holds ResultFailures' checked list and leaves Value
 * at its default.
 */
namespace Misadex.Application.Results;

using System;
using System.Collections.Generic;

public sealed class Result<T>
{
    private Result(T value)
    {
        IsSuccess = true;
        Value = value;
        Errors = [];
    }

    // A failed result carries no value; a front end reads Value only once
    // IsSuccess holds.
    private Result(IReadOnlyList<ResultError> errors)
    {
        IsSuccess = false;
        // Never fails, because ResultFailures guarantees at least one error.
        Error = errors[0];
        Errors = errors;
    }

    public bool IsSuccess { get; }

    /// <summary>
    /// This holds default(T) on failure, which can be zero or false for value types, so IsSuccess
    /// is the real signal.
    /// </summary>
    public T? Value { get; }

    public ResultError? Error { get; }

    public IReadOnlyList<ResultError> Errors { get; }

    public static Result<T> Success(T value)
    {
        // Null is rejected, including a Nullable with no value, so a successful result never holds
        // null.
        ArgumentNullException.ThrowIfNull(value);
        return new Result<T>(value);
    }

    public static Result<T> Failure(ResultError error)
        => new Result<T>(ResultFailures.One(error));

    public static Result<T> Failure(IEnumerable<ResultError> errors)
        => new Result<T>(ResultFailures.Several(errors));
}
