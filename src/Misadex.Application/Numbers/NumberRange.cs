using Misadex.Application.Dates;
using System.Globalization;

namespace Misadex.Application.Numbers;

/// <summary>
/// A range of numbers, given as <c>13-45</c>, <c>-45</c> or <c>27-</c>: the
/// least number, the greatest, or — when one of them is left out — a range
/// that is open in that direction.
/// </summary>
public readonly record struct NumberRange
{
    /// <param name="min">The least number of the range, or <c>null</c> when the range is open below.</param>
    /// <param name="max">The greatest number of the range, or <c>null</c> when the range is open above.</param>
    /// <exception cref="ArgumentException">
    /// A range must have its least number, its greatest or both, and its greatest
    /// number may not be less than its least.
    /// </exception>
    public NumberRange(decimal? min, decimal? max)
    {
        if (min is null && max is null)
            throw new ArgumentException(
                "A range has a least number, a greatest or both.",
                nameof(min));

        // With either end null this comparison is false, so open ranges skip it. Equal ends, as in
        // 5-5, are allowed and hold one number.
        if (min > max)
            throw new ArgumentException(
                $"A range's greatest number, {max}, is less than its least, {min}.",
                nameof(max));

        Min = min;
        Max = max;
    }

    /// <summary>The least number of the range, or <c>null</c> when the range is open below.</summary>
    public decimal? Min { get; }

    /// <summary>The greatest number of the range, or <c>null</c> when the range is open above.</summary>
    public decimal? Max { get; }

    /// <summary>Whether the range is open above or below, and so holds unboundedly many numbers.</summary>
    public bool IsOpen => Min is null || Max is null;

    /// <summary>Whether <paramref name="number"/> lies within the range, its ends included.</summary>
    public bool Contains(decimal number) =>
        (Min is null || number >= Min) &&
        (Max is null || number <= Max);

    /// <summary>
    /// Reads a decimal number followed by a range separator and a second
    /// decimal number, or by a single separator and no second number: <c>13-45</c>,
    /// <c>13–45</c>, <c>–45</c> and <c>27-</c> all read as ranges, and nothing else
    /// does. Neither number is read in a particular culture. A reversed
    /// range is no reading at all.
    /// </summary>
    /// <param name="text">The written range.</param>
    /// <returns>The range, or <c>null</c> when <paramref name="text"/> is not one.</returns>
    public static NumberRange? Read(string? text) =>
        Read(text, TypedNumber.Read);

    /// <summary>
    /// Reads a decimal number followed by a range separator and a second
    /// decimal number, or by a single separator and no second number: <c>13-45</c>,
    /// <c>13–45</c>, <c>–45</c> and <c>27-</c> all read as ranges, and nothing else
    /// does. Both numbers use <paramref name="culture"/>.
    /// </summary>
    /// <param name="text">The written range.</param>
    /// <param name="culture">The culture of the written numbers.</param>
    /// <returns>The range, or <c>null</c> when <paramref name="text"/> is not one.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    public static NumberRange? Read(string? text, CultureInfo culture)
    {
        // This check runs before the text is looked at, so a null culture throws even for text
        // that is no range.
        ArgumentNullException.ThrowIfNull(culture);

        return Read(text, end => TypedNumber.Read(end, culture));
    }

    private static NumberRange? Read(string? text, Func<string, decimal?> number)
    {
        // Text that does not split into ends is no range.
        if (Interval.Split(text) is not { } ends)
            return null;

        decimal? min = null;

        // An end that is present but does not read as a number rejects the whole text rather than
        // leaving that side open. Only an absent end stays null.
        if (ends.Start is not null &&
            (min = number(ends.Start)) is null)
            return null;

        decimal? max = null;

        if (ends.End is not null &&
            (max = number(ends.End)) is null)
            return null;

        // A reversed pair such as 45-13 returns null here rather than reaching the constructor,
        // which would throw. If either end is null, the lifted comparison is false, so open ranges
        // always pass.
        return min > max
            ? null
            : new NumberRange(min, max);
    }
}
