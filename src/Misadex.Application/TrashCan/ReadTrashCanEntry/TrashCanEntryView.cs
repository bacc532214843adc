using Misadex.Application.Results;

namespace Misadex.Application.TrashCan.ReadTrashCanEntry;

/// <summary>
/// One entry in the trash can, with the deleted documents kept under it and
/// the reasons (if any) the framework would refuse to restore it now.
/// </summary>
public sealed record TrashCanEntryView(
    TrashCanContents Contents,
    IReadOnlyList<ResultError> Obstacles,
    bool MayPurge,
    bool MayRestore);
