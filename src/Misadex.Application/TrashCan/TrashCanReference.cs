using System;

namespace Misadex.Application.TrashCan;

///<summary>Names what was deleted: the kind and its id inside that class.</summary>
public sealed record TrashCanReference
{
    public TrashCanReference(string kind, string id)
    {
        // Both parts are required. Record equality compares Kind and Id ordinally, which is how
        // the judge matches an entry to its first document.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Kind = kind;
        Id = id;
    }

    ///<summary>The kind as the trash can registers it — the name on the entries.</summary>
    public string Kind { get; }

    ///<summary>The id inside that class.</summary>
    public string Id { get; }

    ///<summary>`Kind Id` — in a message, not in a query.</summary>
    public override string ToString() => Kind + " " + Id;
}
