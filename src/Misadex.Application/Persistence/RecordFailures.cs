namespace Misadex.Application.Persistence;

using System;
using System.Collections.Generic;
using Misadex.Application.Results;

/// <summary>
/// The two failures a conditional write can return instead of writing, built
/// so every record kind carries the same codes, wording and arguments.
/// </summary>
public static class RecordFailures
{
    /// <summary>
    /// Callers match a failure by these codes, not by its message wording.
    /// </summary>
    public const string ChangedMeanwhile = "Record.ChangedMeanwhile";

    public const string DeletedMeanwhile = "Record.DeletedMeanwhile";

    public static ResultError ChangedMeanwhileError(
        string record,
        string? changedBy = null)
    {
        // Throws for a null, empty or whitespace name, since the name opens the message: "Invoice"
        // gives "Invoice was saved by somebody else after it was read; nothing was saved."
        ArgumentException.ThrowIfNullOrWhiteSpace(record);

        // `changedBy` is present only when the edit that made the record
        // stale named its editor.
        IReadOnlyDictionary<string, object?>? arguments = changedBy is null
            ? null
            : new Dictionary<string, object?>
            {
                ["changedBy"] = changedBy,
            };

        return ResultError.Conflict(
            ChangedMeanwhile,
            record + " was saved by somebody else after it was read;"
            + " nothing was saved.",
            arguments);
    }

    /// <summary>
    /// The same shape as ChangedMeanwhileError. Only the code and the verb differ, and both are
    /// Conflict failures.
    /// </summary>
    public static ResultError DeletedMeanwhileError(
        string record,
        string? changedBy = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(record);

        IReadOnlyDictionary<string, object?>? arguments = changedBy is null
            ? null
            : new Dictionary<string, object?>
            {
                ["changedBy"] = changedBy,
            };

        return ResultError.Conflict(
            DeletedMeanwhile,
            record + " was deleted by somebody else after it was read;"
            + " nothing was saved.",
            arguments);
    }
}
