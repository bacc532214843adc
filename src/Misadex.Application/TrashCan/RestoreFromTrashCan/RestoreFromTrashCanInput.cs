namespace Misadex.Application.TrashCan.RestoreFromTrashCan;

/// <summary>
/// Input for the framework's restore. <paramref name="EntryId"/> names the
/// trash can entry, which is where the restore finds the record itself;
/// nothing identifies the record before it is judged.
/// </summary>
public sealed record RestoreFromTrashCanInput(string EntryId);
