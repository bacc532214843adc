/*
 * Describes one failure through its kind, code, message, optional field and optional arguments.
 * Each factory fixes the kind, so callers choose a category by the method they call.
 */
namespace Misadex.Application.Results;

using System.Collections.Generic;

public sealed record ResultError
{
    public ResultError(
        ResultErrorKind Kind,
        string Code,
        string Message,
        string? Field = null,
        IReadOnlyDictionary<string, object?>? Arguments = null)
    {
        this.Kind = Kind;
        this.Code = Code;
        this.Message = Message;
        this.Field = Field;
        this.Arguments = Arguments;
    }

    /// <summary>
    /// ResultFailures lets several errors share one result only when every one of them has the
    /// Validation kind.
    /// </summary>
    public ResultErrorKind Kind { get; init; }

    public string Code { get; init; }

    public string Message { get; init; }

    /// <summary>
    /// Only the second Validation factory sets this; every other factory leaves it null.
    /// </summary>
    public string? Field { get; init; }

    // Message contents a front end fills in for itself: a character length, a
    // rule, a file name.
    public IReadOnlyDictionary<string, object?>? Arguments { get; init; }

    /// <summary>
    /// Leaves Field null, so the error names no particular input field.
    /// </summary>
    public static ResultError Validation(
        string code,
        string message,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.Validation,
            code,
            message,
            Arguments: arguments);

    /// <summary>
    /// This is the only factory that can attach an error to a named field.
    /// </summary>
    public static ResultError Validation(
        string code,
        string message,
        string? field,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.Validation,
            code,
            message,
            field,
            arguments);

    public static ResultError NotFound(
        string code,
        string message,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.NotFound,
            code,
            message,
            Arguments: arguments);

    public static ResultError Unauthorized(
        string code,
        string message,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.Unauthorized,
            code,
            message,
            Arguments: arguments);

    public static ResultError BusinessRule(
        string code,
        string message,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.BusinessRule,
            code,
            message,
            Arguments: arguments);

    /// <summary>
    /// RecordFailures uses this kind for a conditional write that found the record changed or
    /// deleted since it was read.
    /// </summary>
    public static ResultError Conflict(
        string code,
        string message,
        IReadOnlyDictionary<string, object?>? arguments = null)
        => new ResultError(
            ResultErrorKind.Conflict,
            code,
            message,
            Arguments: arguments);
}
