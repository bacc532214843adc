using System;
using System.Collections.Generic;

namespace Misadex.Application.TrashCan;

///<summary>A deleted field — one displayable line in the browser's details.</summary>
///<param name="Name">A path into the document: `name`, `owner.person`, `tags[1]`.</param>
///<param name="Value">The value as the browser shows it. Null when empty, or <see cref="Hidden"/>.</param>
///<param name="Hidden">True when the value is shown hidden (you may not see it).</param>
///<param name="Moment">The value as a moment in time, when it is one.</param>
///<param name="Day">The date, when the value is a date and not a moment.</param>
public sealed record DeletedField(
    string Name,
    string? Value,
    bool Hidden = false,
    DateTimeOffset?Moment = null,
    DateOnly?Day = null);

///<summary>A deleted document as the browser shows it.</summary>
///<param name="Record">The reference the trash-can knows about.</param>
///<param name="Value">The document as its kind's type. Null when it does not read as that type.</param>
///<param name="Unreadable">Why it did not read; null when it did.</param>
///<param name="IdTaken">True when a living document already holds this id in its live kind.</param>
///<param name="Fields">The document's fields, one line each.</param>
public sealed record DeletedDocument(
    TrashCanReference Record,
    object? Value,
    string? Unreadable,
    bool IdTaken,
    IReadOnlyList<DeletedField> Fields);

///<summary>One entry and what is behind the label — every document deleted by the operation.</summary>
public sealed record TrashCanContents(TrashCanEntry Entry, IReadOnlyList<DeletedDocument> Documents);
