namespace Misadex.Application.Lists;

/// <summary>
/// One request for a window of a list: where the window starts, how wide it
/// is, and, optionally, what it is ordered by.
/// </summary>
/// <param name="SortKey">
/// The key the list is ordered by, or <see langword="null"/> for the order the
/// operation gives on its own. A key the operation does not know is an argument
/// error and reaches the caller as one (<see cref="Sorting"/>).
/// </param>
/// <remarks>
/// Skip and Take are plain counts: a surface pages by simply calling again at
/// the next offset.
/// </remarks>
public sealed record RowRequest
{
    /// <param name="Skip">
    /// The position of the first row of the window, counted from zero.
    /// </param>
    /// <param name="Take">The largest number of rows in the window.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="Skip"/> below zero: a page cannot start before the first row.</para>
    /// <para><paramref name="Take"/> below one: a page holds at least one row.</para>
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="Descending"/> without a <paramref name="SortKey"/>: the order the operation
    /// gives on its own has no direction to turn.
    /// </exception>
    public RowRequest(
        int Skip, int Take, string? SortKey = null, bool Descending = false)
    {
        // The key is not checked here: whether an operation knows it is for that operation to say.
        this.SortKey = SortKey;
        // Skip 0 is the first row; no upper bound is set here.
        if (Skip < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Skip), Skip, "A page cannot start before the first row.");
        }
        this.Skip = Skip;
        // Take has no upper bound here either; only zero and below are refused.
        if (Take < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Take), Take, "A page holds at least one row.");
        }
        this.Take = Take;
        // new RowRequest(0, 20, Descending: true) throws; with a key, the same request turns that
        // key's order.
        if (Descending && SortKey is null)
        {
            throw new ArgumentException(
                "The operation's own order has no direction to turn: "
                + "a descending order names its key.",
                nameof(Descending));
        }
        this.Descending = Descending;
    }

    /// <summary>The key the list is ordered by, or <see langword="null"/> for the operation's own order.</summary>
    public string? SortKey { get; }

    /// <summary>The position of the first row of the window, counted from zero.</summary>
    public int Skip { get; }

    /// <summary>The largest number of rows in the window.</summary>
    public int Take { get; }

    /// <summary>Whether the order by <see cref="SortKey"/> is turned.</summary>
    public bool Descending { get; }

    /// <summary>Takes the request apart into its four values.</summary>
    public void Deconstruct(out int Skip, out int Take, out string? SortKey, out bool Descending)
    {
        Skip = this.Skip;
        Take = this.Take;
        SortKey = this.SortKey;
        Descending = this.Descending;
    }
}
