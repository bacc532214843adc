namespace Misadex.Application.TrashCan.ReadTrashCanEntry;

/// <summary>
/// Input for the trash can entry read. <paramref name="EntryId"/> is the
/// identifier the store assigned when the record was deleted; it is the only
/// stable handle once the record itself is gone.
/// </summary>
public sealed record ReadTrashCanEntryInput(string EntryId);
