namespace Misadex.Application.Results;

using System;
using System.Collections.Generic;
using System.Linq;

// What either result type stores for its error list, so the rule below is
// stated once rather than twice.
internal static class ResultFailures
{
    /// <summary>
    /// A single error of any kind is allowed; only several are restricted.
    /// </summary>
    public static ResultError[] One(ResultError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // A fresh one-element array, so nothing the caller holds can change it.
        return [error];
    }

    public static ResultError[] Several(IEnumerable<ResultError> errors)
    {
        ArgumentNullException.ThrowIfNull(errors);

        // Copied out of the caller's enumerable: a result's error list is
        // fixed once the failure is built, and the caller may keep the list
        // it handed over.
        var list = errors.ToArray();

        // An empty list is refused because both result types read errors[0] for Error.
        if (list.Length == 0)
        {
            throw new ArgumentException(
                "A failure has at least one error.",
                nameof(errors));
        }

        // Every front end reads an error's properties, so a null one would
        // surface as a NullReferenceException somewhere several layers away
        // from the caller that built the failure.
        var unset = Array.FindIndex(list, error => error is null);

        if (unset >= 0)
        {
            throw new ArgumentException(
                $"A failure's errors are never null, and the one at {unset} "
                + "is.",
                nameof(errors));
        }

        // Only validation failures may be gathered into one result; any
        // other kind stops the operation on its own.
        if (list.Length > 1
            && list.Any(error => error.Kind != ResultErrorKind.Validation))
        {
            throw new ArgumentException(
                "Several failures in one result are validation failures "
                + "only; any other kind stops the operation where it is "
                + "found.",
                nameof(errors));
        }

        return list;
    }
}
