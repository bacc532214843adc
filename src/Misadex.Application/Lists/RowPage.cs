namespace Misadex.Application.Lists;

/// <summary>
/// One page of a list's rows, and how many rows there are across all of its
/// pages when they were counted.
/// </summary>
/// <typeparam name="TItem">The kind of row a list holds.</typeparam>
public sealed record RowPage<TItem>
{
    /// <param name="Rows">The rows of the page, in order.</param>
    /// <param name="Total">How many rows the list holds across all pages, or <c>null</c> when not counted.</param>
    public RowPage(IReadOnlyList<TItem> Rows, long? Total)
    {
        // Rows may be empty but not null.
        this.Rows = Rows ??
            throw new ArgumentNullException(nameof(Rows));

        // Only a negative total is refused; null means not counted, and the total is not checked
        // against the rows on the page.
        if (Total is < 0)
            throw new ArgumentOutOfRangeException(
                nameof(Total), Total,
                "A list holds no fewer than no rows.");

        this.Total = Total;
    }

    /// <summary>The rows of the page, in order.</summary>
    public IReadOnlyList<TItem> Rows { get; }

    /// <summary>How many rows the list holds across all pages, or <c>null</c> when not counted.</summary>
    public long? Total { get; }

    /// <summary>
    /// Lets a page be taken apart as (rows, total).
    /// </summary>
    public void Deconstruct(out IReadOnlyList<TItem> Rows, out long? Total)
    {
        Rows = this.Rows;
        Total = this.Total;
    }
}
