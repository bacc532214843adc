namespace Misadex.Application.TrashCan;

/// <summary>How a value moved into the trash can is kept.</summary>
public enum TrashCanKeeping
{
    /// <summary>Kept, and can be restored.</summary>
    Restorable,

    /// <summary>Kept, but cannot be restored.</summary>
    KeptNotRestorable,

    /// <summary>Not kept.</summary>
    NotKept
}
