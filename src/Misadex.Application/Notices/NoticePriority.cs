namespace Misadex.Application.Notices;

/// <summary>How much a notice warrants catching a person's eye: <c>1</c> is most, <c>4</c> is least.</summary>
/// <remarks>Kept with the notice itself because the queue that holds the open ones has to order by it:
/// what is urgent is not what is oldest.</remarks>
public enum NoticePriority
{
    /// <summary>
    /// Explicit values: sorting ascending puts Urgent first, so renumbering reorders the queue.
    /// </summary>
    Urgent = 1,
    High = 2,
    Normal = 3,
    Low = 4,
}
