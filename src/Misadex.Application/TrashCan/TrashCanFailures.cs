using System.Collections.Generic;
using Misadex.Application.Results;

namespace Misadex.Application.TrashCan;

///<summary>The failure codes the trash can hands back as `ResultError`s.</summary>
public static class TrashCanFailures
{
    ///<summary>The entry is not where it was asked for — restored, purged, or never there.</summary>
    public const string EntryGone = "TrashCan.EntryGone";
    ///<summary>A living document holds the id the deleted one would take now.</summary>
    public const string IdTaken = "TrashCan.IdTaken";
    ///<summary>A document of an entry is not what the rules say it is.</summary>
    public const string Unreadable = "TrashCan.Unreadable";
    ///<summary>A kind in an entry is not registered.</summary>
    public const string KindNotRegistered = "TrashCan.KindNotRegistered";
    ///<summary>A kind is never restored — the code used when the kind names none of its own.</summary>
    public const string NotRestorable = "TrashCan.NotRestorable";

    /// <summary>
    /// NotFound rather than BusinessRule: the entry is missing, not refused.
    /// </summary>
    internal static ResultError EntryGoneError(string entryId) =>
        ResultError.NotFound(EntryGone, "Entry " + entryId + " is not in the trash can.");

    internal static ResultError IdTakenError(TrashCanReference record) =>
        ResultError.BusinessRule(IdTaken, $"A living {record.Kind} holds the id {record.Id} now.", Arguments(record));

    internal static ResultError UnreadableError(TrashCanReference record, string why) =>
        ResultError.BusinessRule(Unreadable, $"{record} no longer reads as its kind's type: {why}", Arguments(record));

    internal static ResultError KindNotRegisteredError(string kind) =>
        ResultError.BusinessRule(KindNotRegistered, "The trash can has no kind '" + kind + "' registered.",
            new Dictionary<string, object?> { ["kind"] = kind });

    /// <summary>
    /// A kind's own code wins. KeptNotRestorable always sets one and NotKept clears it, so a
    /// not-kept kind answers the general NotRestorable code.
    /// </summary>
    internal static ResultError NotRestorableError(TrashCanKind kind) =>
        ResultError.BusinessRule(kind.NotRestorableCode ?? NotRestorable,
            "A deleted " + kind.Name + " is never restored.", new Dictionary<string, object?> { ["kind"] = kind.Name });

    /// <summary>
    /// IdTaken and Unreadable failures carry the same two keys, so a caller can tell which document
    /// of an entry stood in the way.
    /// </summary>
    private static Dictionary<string, object?> Arguments(TrashCanReference record) =>
        new() { ["kind"] = record.Kind, ["id"] = record.Id };
}
