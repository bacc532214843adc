using System.Globalization;
using System.Text;

namespace Misadex.Application.Numbers;

/// <summary>
/// Reads and writes a number the way people type one: with <c>,</c> or
/// <c>.</c> separating the whole part from the fraction, and with digits
/// grouped in threes by the other of the two — including sums and
/// differences of such numbers. A culture passed to a reading says which
/// mark is its decimal point: <c>1.125</c> is one point one two five when
/// <c>.</c> is, and a thousand, a hundred and twenty-five when it is not.
/// </summary>
public static class TypedNumber
{
    /// <summary>
    /// The greatest number of decimals a number is written with, and the
    /// greatest number of digits a decimal holds past its point.
    /// </summary>
    public const int MostDecimals = 28;

    /// <summary>
    /// Both the size of a thousands group and the one decimal count Write refuses, since three
    /// digits after a single mark read back as thousands.
    /// </summary>
    private const int ThousandsDecimals = 3;
    private const char Point = '.';
    private const char Comma = ',';

    /// <summary>
    /// Reads a number the way it is typed, in no particular culture:
    /// <c>1.125,50</c> is 1125.5, <c>1,5</c> is 1.5, and a single mark before
    /// exactly three digits groups thousands, so <c>1.125</c> and <c>1,125</c>
    /// are both 1125. Numbers joined by <c>+</c>, <c>-</c>, <c>*</c> and
    /// <c>/</c>, with parentheses and any spaces, are worked out, and a
    /// reading that cannot finish — an unbalanced parenthesis, nothing to
    /// multiply or divide, a division by zero — is no number.
    /// </summary>
    /// <param name="text">The written number.</param>
    /// <returns>The number, or <c>null</c> when <paramref name="text"/> is not one.</returns>
    public static decimal? Read(string? text) => Read(text, (char?)null);

    /// <summary>
    /// Reads a number the way it is typed, with <paramref name="culture"/>
    /// saying which of the two marks is its decimal point: a single such mark
    /// before exactly three digits is read as the decimal point rather than
    /// as thousands. Otherwise as in <see cref="Read(string?)"/>.
    /// </summary>
    /// <param name="text">The written number.</param>
    /// <param name="culture">The culture of the written number.</param>
    /// <returns>The number, or <c>null</c> when <paramref name="text"/> is not one.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    public static decimal? Read(string? text, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        // The culture's decimal mark settles only a single mark before exactly three digits;
        // everything else reads the same in every culture.
        return Read(text, DecimalMarkOf(culture));
    }

    /// <summary>
    /// A null mark means no culture: a single mark before exactly three digits then always groups
    /// thousands, provided the whole part is a first group.
    /// </summary>
    private static decimal? Read(string? text, char? ambiguousDecimalMark)
    {
        // Null, empty and blank text are no number, and nothing throws.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Only outer spaces go; inside a single number a space makes it none, so `1 000` is null.
        string trimmed = text.Trim();

        // An operator or a parenthesis makes a sum; anything else is read as
        // one number.
        return TypedSum.IsSum(trimmed)
            ? TypedSum.Read(trimmed, number => Number(number, ambiguousDecimalMark))
            : Number(trimmed, ambiguousDecimalMark);
    }

    /// <summary>
    /// Writes a number the way it is typed, with the decimal mark the culture
    /// gives and the number grouped in threes by the one that separates
    /// groups — <c>1,125.5</c> in en-US, <c>1.125,5</c> in de-DE. Exactly
    /// three decimals could read back as thousands, and are refused.
    /// </summary>
    /// <param name="value">The number.</param>
    /// <param name="culture">The culture of the written number.</param>
    /// <param name="decimals">
    /// The number of decimals to round the number to and to write, padded
    /// with zeros.
    /// </param>
    /// <returns>The number, as it is typed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="decimals"/> is negative, greater than
    /// <see cref="MostDecimals"/>, or exactly <c>3</c>.
    /// </exception>
    public static string Write(decimal value, CultureInfo culture, int decimals) =>
        Write(value, culture, decimals, true);

    /// <summary>
    /// Writes a number the way it is typed, with the decimal mark the culture
    /// gives and the number grouped in threes by the one that separates
    /// groups — <c>1,125.5</c> in en-US, <c>1.125,5</c> in de-DE. Exactly
    /// three decimals could read back as thousands, and are refused.
    /// </summary>
    /// <param name="value">The number.</param>
    /// <param name="culture">The culture of the written number.</param>
    /// <param name="decimals">
    /// The number of decimals to round the number to and to write, padded
    /// with zeros.
    /// </param>
    /// <param name="grouped">
    /// Whether the whole part is grouped in threes, or written as it came.
    /// </param>
    /// <returns>The number, as it is typed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="decimals"/> is negative, greater than
    /// <see cref="MostDecimals"/>, or exactly <c>3</c>.
    /// </exception>
    public static string Write(decimal value, CultureInfo culture, int decimals, bool grouped)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Decimals run from 0 to MostDecimals, and are never 3.
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimals, MostDecimals);

        // A number with exactly three decimals is ambiguous: one mark before
        // three digits can read back as thousands — `1,125` is then 1125.
        if (decimals == ThousandsDecimals)
            throw new ArgumentOutOfRangeException(
                nameof(decimals),
                decimals,
                "A number is never written with exactly " +
                "three decimals: one mark before three " +
                "digits reads back as thousands, so 1,125 would be " +
                "1125. Write 2 or 4.");

        // Halves round away from zero: 2.5 with no decimals is 3, and -2.5 is -3.
        decimal rounded = Math.Round(
            value, decimals, MidpointRounding.AwayFromZero);

        // Split after rounding, so a carry reaches the whole part: 9.996 to two decimals is 10.00.
        var (whole, fraction) = Parts(rounded);

        // Rounding leaves at most the requested decimals, so this only pads: 1.5 to two decimals
        // writes 1,50 or 1.50. With no decimals the fraction stays empty and no mark is written.
        fraction = fraction.PadRight(decimals, '0');

        // The sign comes from the rounded value, so a number that rounds to zero has none: -0.004
        // to two decimals is 0.00.
        return Written(rounded < decimal.Zero, whole, fraction,
            culture, grouped);
    }

    /// <summary>
    /// Writes a number the way it is typed: as many decimals as it needs,
    /// and none more — a whole number has no decimal mark, <c>2,5</c> has
    /// one, no padding with zeros — and grouped in threes by the grouping
    /// separator that does not separate the two.
    /// </summary>
    /// <param name="value">The number.</param>
    /// <param name="culture">The culture of the written number.</param>
    /// <returns>The number, as it is typed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    public static string Write(decimal value, CultureInfo culture)
        => Write(value, culture, true);

    /// <summary>
    /// Writes a number the way it is typed: as many decimals as it needs,
    /// and none more — a whole number has no decimal mark, <c>2,5</c> has
    /// one, no padding with zeros — and whole part grouped in threes by
    /// the grouping separator that does not separate the two.
    /// </summary>
    /// <param name="value">The number.</param>
    /// <param name="culture">The culture of the written number.</param>
    /// <param name="grouped">
    /// Whether the whole part is grouped in threes, or written as it came.
    /// </param>
    /// <returns>The number, as it is typed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <c>null</c>.</exception>
    public static string Write(decimal value, CultureInfo culture, bool grouped)
    {
        ArgumentNullException.ThrowIfNull(culture);

        // No rounding: every digit the decimal holds is written.
        var (whole, fraction) = Parts(value);

        // Trailing zeros go: 2.50 writes as 2,5 or 2.5, and 3.00 as 3.
        fraction = fraction.TrimEnd('0');

        // A negative zero such as -0.00 writes as 0, without a sign.
        return Written(value < decimal.Zero && (whole != "0" || fraction.Length > 0), whole,
            fraction, culture, grouped);
    }

    private static (string Whole, string Fraction) Parts(decimal value)
    {
        // The sign is handled apart; the invariant culture writes a point and no grouping, which
        // the split below relies on.
        string writing = Math.Abs(value)
            .ToString(CultureInfo.InvariantCulture);

        int point = writing.IndexOf(Point, StringComparison.Ordinal);

        // A whole number has no point, and its fraction is empty.
        return point < 0
            ? (writing, string.Empty)
            : (writing[..point], writing[(point + 1)..]);
    }

    private static string Written(bool negative, string whole,
        string fraction, CultureInfo culture, bool groupsThousands)
    {
        char mark = DecimalMarkOf(culture);

        // The thousands mark is the one of the two that is not the decimal
        // mark; the whole part is grouped only when the culture groups with it.
        char thousands = mark == Comma ? Point : Comma;

        // A culture whose group separator is neither mark, such as a space, gets its whole part
        // ungrouped.
        bool grouped = groupsThousands &&
            culture.NumberFormat.NumberGroupSeparator == thousands.ToString();

        var result = new StringBuilder();

        if (negative)
            result.Append('-');

        // Marks go where the digits left form a multiple of three: 1234567 becomes 1,234,567, with
        // marks before the second and fifth digits.
        for (int digit = 0; digit < whole.Length; digit++)
        {
            // The thousands mark, before every group of three digits but
            // the first.
            if (grouped && digit > 0 &&
                (whole.Length - digit) % ThousandsDecimals == 0)
                result.Append(thousands);

            result.Append(whole[digit]);
        }

        // No fraction, no decimal mark.
        if (fraction.Length > 0)
            result.Append(mark).Append(fraction);

        return result.ToString();
    }

    /// <summary>
    /// Any decimal separator other than a comma counts as a point.
    /// </summary>
    private static char DecimalMarkOf(CultureInfo culture) =>
        culture.NumberFormat.NumberDecimalSeparator == Comma.ToString()
            ? Comma
            : Point;

    private static bool IsMark(char character) =>
        character is Comma or Point;

    /// <summary>
    /// The digits of a written number, with a point before its fraction if
    /// it has one, or <c>null</c> when it is not written the typed way. A
    /// single mark before exactly three digits groups thousands, unless it is
    /// <paramref name="ambiguousDecimalMark"/>.
    /// </summary>
    private static string? Digits(string written,
        char? ambiguousDecimalMark)
    {
        // Only two marks exist, so there are none, one or both; the switch leaves just the
        // single-mark case below.
        char[] marks = written.Where(IsMark).Distinct().ToArray();

        switch (marks.Length)
        {
            case 0:
                // No mark: the digits as they stand.
                return written;

            case 2:
                // Both marks: the last one is the decimal mark and may stand
                // only once; the other groups the whole part in threes.
                int point = written.LastIndexOfAny(
                    new[] { Point, Comma });

                // The last mark is the decimal one: `1.125,50` gives `1125.50`, and `1,125.5`
                // gives `1125.5`.
                char decimalMark = written[point];

                // The decimal mark appears once and the rest is grouped in threes, or it is no
                // number: `1,2.5` and `1.000,5,0` are null.
                return written.Count(character =>
                        character == decimalMark) == 1 &&
                    Grouped(written[..point],
                        marks.Single(mark => mark != decimalMark)) is { } grouped
                    ? $"{grouped}.{written[(point + 1)..]}"
                    : null;
        }

        // One mark: several of it group thousands; one alone is the decimal
        // mark, unless it stands before exactly three digits and is not the
        // culture's decimal mark.
        char mark = marks[0];

        // The same mark more than once only groups: `1.234.567` is 1234567, and `1,2,3` is null.
        if (written.Count(character => character == mark) > 1)
            return Grouped(written, mark);

        int at = written.IndexOf(mark, StringComparison.Ordinal);

        string whole = written[..at];
        string digits = written[(at + 1)..];

        // With no culture, `1,125` is 1125 and `1,5` is 1.5; with a comma culture, `1,125` is
        // 1.125. `0,125`, `1234,567` and `,5` fail the first-group test or the length, and read as
        // 0.125, 1234.567 and 0.5.
        return digits.Length == ThousandsDecimals && IsFirstGroup(whole) &&
            mark != ambiguousDecimalMark
            // A thousands mark.
            ? whole + digits
            // The decimal mark; a fraction below one gets a whole number of
            // its own.
            : ((whole.Length == 0 ? "0" : whole) + '.' + digits);
    }

    /// <summary>
    /// A whole number grouped in threes by <paramref name="mark"/>, with the
    /// marks left out.
    /// </summary>
    /// <param name="written">The written number, with a mark in it.</param>
    /// <param name="mark">The mark, <c>,</c> or <c>.</c>.</param>
    /// <returns>
    /// The digits, or <c>null</c> when <paramref name="written"/> is not
    /// grouped in threes.
    /// </returns>
    private static string? Grouped(string written, char mark)
    {
        // Each group after the first must be exactly three digits, and the first has no leading
        // zero, so `0.100.000` is no number.
        string[] groups = written.Split(mark);

        return IsFirstGroup(groups[0]) &&
            groups.Skip(1).All(group =>
                group.Length == ThousandsDecimals &&
                group.All(char.IsAsciiDigit))
                ? string.Concat(groups)
                : null;
    }

    /// <summary>
    /// The first group of a whole number: one to three digits, not beginning
    /// with zero — <c>100</c> but never <c>0100</c>.
    /// </summary>
    private static bool IsFirstGroup(string group) =>
        // `100` is a group; `0100` is not.
        group.Length is >= 1 and <= ThousandsDecimals &&
        group[0] != '0' &&
        group.All(char.IsAsciiDigit);

    /// <summary>
    /// One written number: an optional sign, then only digits and marks;
    /// <c>null</c> when it is not one.
    /// </summary>
    static decimal? Number(string written,
        char? ambiguousDecimalMark)
    {
        // Never empty here: Read passes trimmed non-blank text, and a sum passes a run of at least
        // one character. In a sum, signs are taken off before the run reaches here.
        bool negative = written[0] == '-';

        if (negative || written[0] == '+')
            written = written[1..];

        // At least one digit is needed, so a lone mark is no number; a space, a letter or a second
        // sign makes it none too.
        if (!written.Any(char.IsAsciiDigit) ||
            written.Any(character =>
                !char.IsAsciiDigit(character) && !IsMark(character)))
            return null;

        // Digits holds only digits and at most one point, so the point is the only style allowed.
        // A whole part beyond decimal's range fails to parse and gives null.
        return Digits(written, ambiguousDecimalMark) is { } digits &&
            decimal.TryParse(digits, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)
            ? negative
                ? -value
                : value
            : null;
    }
}

/// <summary>
/// A written sum: numbers joined by <c>+</c>, <c>-</c>, <c>*</c> and
/// <c>/</c>, with signs and parentheses. The numbers are read by whichever
/// callback the caller passes.
/// </summary>
/// <remarks>
/// The grammar is one operand after another, separated by <c>+</c>,
/// <c>-</c>, <c>*</c> or <c>/</c> — either sign written before an
/// operand — with parentheses around any of them. <c>*</c> and
/// <c>/</c> bind tighter than <c>+</c> and <c>-</c>, <c>1+2*3</c> is
/// seven, and an expression with nothing in it, an unmatched
/// parenthesis, a division by zero or a number that is none is no number
/// at all.
/// </remarks>
internal sealed class TypedSum
{
    /// <summary>
    /// The greatest depth of parentheses a sum is read to: more than
    /// anyone would write, and far below the one a stack overflows at.
    /// </summary>
    internal const int MostNesting = 64;

    /// <summary>
    /// Whether a written number is a sum: whether it holds a parenthesis,
    /// or an operator anywhere but at its start.
    /// </summary>
    internal static bool IsSum(string written)
    {
        // A leading sign alone is no sum, so `-1,5` is read as one number; `1-2` and `(5)` are
        // sums.
        for (int at = 0; at < written.Length; at++)
        {
            char character = written[at];

            if (character is '(' or ')' ||
                (at > 0 && IsOperator(character)))
                return true;
        }

        return false;
    }

    private readonly string text;
    private readonly Func<string, decimal?> readNumber;
    private int position;

    private TypedSum(string text, Func<string, decimal?> readNumber) =>
        (this.text, this.readNumber) = (text, readNumber);

    /// <summary>
    /// Reads a whole expression, or nothing where it falls short of one.
    /// </summary>
    /// <param name="written">An expression, <see cref="IsSum"/>.</param>
    /// <param name="readNumber">Reads one number out of a run of digits and marks.</param>
    /// <returns>The value, or <c>null</c> when it is no number at all.</returns>
    internal static decimal? Read(string written,
        Func<string, decimal?> readNumber)
    {
        // A reader holds its position, so each expression gets its own.
        var reader = new TypedSum(written, readNumber);

        try
        {
            var value = reader.Sum(0);

            // Trailing spaces are allowed, anything else left unread is not: `1+2)` stops at the
            // parenthesis and is null.
            reader.SkipSpaces();

            return reader.position == written.Length
                ? value
                : null;
        }
        catch (OverflowException)
        {
            // Decimal arithmetic beyond its range throws; such a sum is no number.
            return null;
        }
        catch (DivideByZeroException)
        {
            return null;
        }
    }

    private static bool IsOperator(char character) =>
        character is '+' or '-' or '*' or '/';

    private static bool IsNumberPart(char character) =>
        char.IsAsciiDigit(character) || character is ',' or '.';

    /// <summary>
    /// Sums and differences of terms, from left to right.
    /// </summary>
    private decimal? Sum(int nesting)
    {
        decimal? result = Term(nesting);

        // Terms are multiplied and divided first: 1+2*3 is 7.
        while (result is not null &&
            Next() is { } @operator &&
            @operator is '+' or '-')
        {
            // Next has skipped the spaces, so the position is on the operator.
            bool added = text[position++] == '+';

            // An operator with nothing after it, as in `1+`, is no number.
            if (Term(nesting) is not { } operand)
                return null;

            // Left to right: 10-2-3 is 5.
            result = added
                ? result + operand
                : result - operand;
        }

        return result;
    }

    private decimal? Term(int nesting)
    {
        decimal? result = Operand(nesting);

        // Tighter than the sums around it, and `1+2*3` is seven, not nine.
        while (result is not null &&
            Next() is { } @operator &&
            @operator is '*' or '/')
        {
            bool multiplied = text[position++] == '*';

            // Division by zero is refused before dividing, whether the zero is written or worked
            // out: `1/0` and `1/(2-2)` are null.
            if (Operand(nesting) is not { } operand ||
                (!multiplied && operand == decimal.Zero))
                return null;

            // Also left to right: 8/2*2 is 8.
            result = multiplied
                ? result * operand
                : result / operand;
        }

        return result;
    }

    /// <summary>
    /// A number out of the text, one whose sign is stuck to it, or a
    /// whole expression in parentheses. A number begins with a digit or a
    /// mark; text that does not is no number.
    /// </summary>
    private decimal? Operand(int nesting)
    {
        char? first = Next();

        if (first is '(')
        {
            // Sixty-four parentheses may be open at once; the sixty-fifth is refused rather than
            // recursed into.
            if (nesting == MostNesting)
                return null;

            position++;

            // Empty parentheses hold no operand, so `()` is null.
            if (Sum(nesting + 1) is not { } value)
                return null;

            // The expression must be closed.
            if (Next() is not ')')
                return null;

            position++;

            return value;
        }

        if (first is '+' or '-')
        {
            // A sign of its own, stuck to the one number or parenthesized
            // expression that follows it: "-1+-1" is "(-1)+(-1)", not
            // "0".
            bool negative = text[position++] == '-';

            // The sign must touch a number or a parenthesis: `- 1`, `--1` and `-+1` are null, so
            // signs never stack into deeper recursion.
            if (position == text.Length ||
                (!IsNumberPart(text[position]) && text[position] != '('))
                return null;

            if (Operand(nesting) is not { } value)
                return null;

            return negative ? -value : value;
        }

        if (first is { } character && IsNumberPart(character))
        {
            int begin = position;

            // A run stops at the first space or operator: `1 2` reads 1, leaves `2` unread, and
            // the whole is null.
            while (position < text.Length &&
                IsNumberPart(text[position]))
                position++;

            // The run carries no sign; a malformed run such as `1,2,3` gives null, and so does the
            // sum.
            return readNumber(text[begin..position]);
        }

        // A letter, a closing parenthesis or the end of the text where an operand belongs is no
        // number: `2*` is null.
        return null;
    }

    /// <summary>
    /// The next character that is not a space, without taking it.
    /// </summary>
    private char? Next()
    {
        SkipSpaces();

        return position < text.Length
            ? text[position]
            : null;
    }

    private void SkipSpaces()
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
            position++;
    }
}
