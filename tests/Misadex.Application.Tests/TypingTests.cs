/*
 * Pins the parsing and display helpers for typed input. These cover smart dates and named periods
 * read against a fixed today, interval splitting, short-date display, and wall-time conversion
 * across daylight-saving gaps and overlaps. They also cover numbers that accept either decimal
 * mark or a small arithmetic expression, password shape, value comparison for conditional writes,
 * and how several failures fold into one result. Every check is a pure call with fixed inputs, so
 * the tests share nothing but the day and cultures declared at the top.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Misadex.Application.Dates;
using Misadex.Application.Numbers;
using Misadex.Application.Passwords;
using Misadex.Application.Persistence;
using Misadex.Application.Results;

namespace Misadex.Application.Tests;

public sealed class TypingTests
{
    /// <summary>
    /// Fixed reference day, a Thursday in the year's last quarter; next week is therefore 14 to 20
    /// December, and this quarter runs October to December.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 10);
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    private static readonly CultureInfo American = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// A lone date has no "..", so the range reader takes it as both ends and First is that day, or
    /// null when the text makes no date.
    /// </summary>
    private static DateOnly? Day(string text, string format = "dd.MM.yyyy") => DateRange.Read(text, Today, format)?.First;

    [Fact]
    public void A_smart_date_reads_its_parts_in_the_pattern_s_order_and_today_s_for_those_left_out()
    {
        Assert.Equal(new DateOnly(2024, 3, 1), Day("1.3.2024"));
        // Parts left out come from today: "1.3" takes 2026, and "15" takes December 2026.
        Assert.Equal(new DateOnly(2026, 3, 1), Day("1.3"));
        Assert.Equal(new DateOnly(2026, 3, 1), Day("3/1", "M/d/yyyy"));
        Assert.Equal(new DateOnly(2026, 12, 15), Day("15"));
        // Another separator is accepted, and the two-digit year 24 reads as 2024.
        Assert.Equal(new DateOnly(2024, 3, 1), Day("01-03-24"));
    }

    [Fact]
    public void A_smart_date_that_makes_no_date_is_none()
    {
        // February has no 31st and there is no 13th month, so both make no date rather than
        // rolling over.
        Assert.Null(Day("31.2"));
        Assert.Null(Day("1.13"));
        Assert.Null(Day("1.x"));
        Assert.Null(Day("1.2.3.4"));
        Assert.Null(SmartDate.Read(" ", Today));
    }

    [Fact]
    public void A_date_range_is_read_from_its_two_ends_either_a_smart_date_or_a_named_period()
    {
        // Either end may be left open, and named periods work without a format: last month is
        // November 2026, and next month ends on 31 January 2027.
        Assert.Equal(new DateRange(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 15)), DateRange.Read("1.3..15.3", Today, "dd.MM.yyyy"));
        Assert.Equal(new DateRange(new DateOnly(2024, 3, 1), null), DateRange.Read("1.3.2024 ..", Today, "dd.MM.yyyy"));
        Assert.Equal(new DateRange(new DateOnly(2026, 11, 1), new DateOnly(2027, 1, 31)), DateRange.Read("lm..nm", Today));
        // A reversed range, or one with an end that is no date, is none as a whole.
        Assert.Null(DateRange.Read("15.3..1.3", Today, "dd.MM.yyyy"));
        Assert.Null(DateRange.Read("1.3..31.2", Today, "dd.MM.yyyy"));
    }

    [Fact]
    public void A_named_period_is_a_span_last_this_or_next_measured_in_weeks_months_quarters_or_years()
    {
        Assert.Equal(new DateRange(new DateOnly(2026, 12, 14), new DateOnly(2026, 12, 20)), DateRange.Named("nw", Today));
        // Names are trimmed and read without regard to case; this quarter runs from 1 October to
        // 31 December.
        Assert.Equal(new DateRange(new DateOnly(2026, 10, 1), new DateOnly(2026, 12, 31)), DateRange.Named(" TQ ", Today));
        Assert.Equal(new DateRange(new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31)), DateRange.Named("så", Today));
        Assert.Null(DateRange.Named("xm", Today));
        // An unknown letter or an extra one makes no name.
        Assert.Null(DateRange.Named("lmm", Today));
    }

    [Fact]
    public void An_interval_splits_into_its_ends_and_refuses_what_is_no_interval()
    {
        // Text is trimmed, an empty end becomes null, and a lone value is both ends; three dots,
        // two separators or no ends at all are refused.
        Assert.Equal(new IntervalEnds("1.3", null), Interval.Split(" 1.3.. "));
        Assert.Equal(new IntervalEnds("5", "5"), Interval.Split("5"));
        Assert.Null(Interval.Split(" .. "));
        Assert.Null(Interval.Split("1...3"));
        Assert.Null(Interval.Split("1..2..3"));
        // Written puts a no-break space before ".." and a plain space after it.
        Assert.Equal("1.3\u00A0.. 15.3", Interval.Written("1.3", "15.3"));
    }

    [Fact]
    public void A_short_date_leaves_out_the_current_year_and_the_separator_beside_it()
    {
        Assert.Equal("dd.MM", ShortDate.WithoutYear("dd.MM.yyyy"));
        Assert.Equal("MM-dd", ShortDate.WithoutYear("yyyy-MM-dd"));
        // A lone "d" would be taken as the standard short-date format in .NET, so a single
        // remaining specifier gets a "%" prefix.
        Assert.Equal("%d", ShortDate.WithoutYear("yyyy d"));
        // The year is left out only when it is today's year in the culture's calendar. In fa-IR's
        // Persian calendar, 10 January 2026 falls in 1404 while today falls in 1405, so the full
        // date is shown although both are 2026.
        Assert.Equal("10.12", ShortDate.Shown(Today, Today, CultureInfo.GetCultureInfo("nb-NO")));
        Assert.Equal("12/10/2025", ShortDate.Shown(Today.AddYears(-1), Today, American));
        Assert.Equal("1404/10/20", ShortDate.Shown(new(2026, 1, 10), Today, CultureInfo.GetCultureInfo("fa-IR")));
    }

    [Fact]
    public void A_wall_time_shown_twice_takes_the_first_and_one_skipped_the_offset_before()
    {
        // One-hour base offset with a summer hour from the last Sunday in March at 02:00 to the
        // last Sunday in October at 03:00.
        var summer = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday));
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test/Central", TimeSpan.FromHours(1), "Central", "Central", "Central summer", [summer]);

        // 25 October 2026 is that last Sunday, so 02:30 occurs first at +2 and then at +1; the
        // first gives 00:30 UTC.
        Assert.Equal(new DateTime(2026, 10, 25, 0, 30, 0, DateTimeKind.Utc), LocalMoment.ToUtc(new(2026, 10, 25), new(2, 30), zone));
        // On 29 March 2026, 02:30 never occurs, so the +1 offset before the jump gives 01:30 UTC.
        Assert.Equal(new DateTime(2026, 3, 29, 1, 30, 0, DateTimeKind.Utc), LocalMoment.ToUtc(new(2026, 3, 29), new(2, 30), zone));
        Assert.Equal(new DateTime(2026, 12, 10, 11, 0, 0, DateTimeKind.Utc), LocalMoment.ToUtc(Today, new(12, 0), zone));
        Assert.Equal((Today, new TimeOnly(12, 0)), LocalMoment.FromUtc(new DateTime(2026, 12, 10, 11, 0, 0), zone));
        Assert.Equal("UTC+2", LocalMoment.Offset(new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc), zone));
    }

    [Fact]
    public void A_number_is_read_with_either_mark_as_its_decimal_point_and_the_other_grouping_thousands()
    {
        // With both marks present, the later one is the decimal point. A lone comma before one
        // digit is decimal, while a lone mark before three digits groups thousands when no culture
        // is given.
        Assert.Equal(1125.5m, TypedNumber.Read("1.125,50"));
        Assert.Equal(1.5m, TypedNumber.Read("1,5"));
        Assert.Equal(1125m, TypedNumber.Read("1,125"));
        Assert.Equal(1234567m, TypedNumber.Read(" 1.234.567 "));
        Assert.Equal(-0.5m, TypedNumber.Read("-,5"));
        // Groups must have three digits, and the marks may not alternate.
        Assert.Null(TypedNumber.Read("1.12.3"));
        Assert.Null(TypedNumber.Read("1,2,3.4,5"));
        Assert.Null(TypedNumber.Read("12a"));
    }

    [Fact]
    public void A_culture_reads_a_lone_mark_before_three_digits_as_its_decimal_point()
    {
        Assert.Equal(1.125m, TypedNumber.Read("1.125", American));
        // With a culture, a lone mark before three digits is a decimal point only if it is that
        // culture's decimal mark; German groups with "." and uses "," as the decimal point.
        Assert.Equal(1125m, TypedNumber.Read("1.125", German));
        Assert.Equal(1.125m, TypedNumber.Read("1,125", German));
    }

    [Fact]
    public void A_sum_is_worked_out_and_one_that_cannot_finish_is_no_number()
    {
        // Operators follow precedence, unary minus binds to its operand, and division keeps the
        // fraction.
        Assert.Equal(7m, TypedNumber.Read("1 + 2*3"));
        Assert.Equal(9m, TypedNumber.Read("(1+2)*3"));
        Assert.Equal(-2m, TypedNumber.Read("-1+-1"));
        Assert.Equal(2.5m, TypedNumber.Read("5/2"));
        // Division by zero, unbalanced parentheses and a trailing operator all give null rather
        // than throwing.
        Assert.Null(TypedNumber.Read("1/0"));
        Assert.Null(TypedNumber.Read("(1+2"));
        Assert.Null(TypedNumber.Read("2*"));
        // Nesting 65 deep is refused even though it balances, so the reader caps its depth below
        // that.
        Assert.Null(TypedNumber.Read(new string('(', 65) + "1" + new string(')', 65)));
    }

    [Fact]
    public void A_number_is_written_grouped_by_the_culture_s_marks()
    {
        Assert.Equal("1.234.567,50", TypedNumber.Write(1234567.5m, German, 2));
        Assert.Equal("1,234,567.5", TypedNumber.Write(1234567.50m, American));
        Assert.Equal("1234567,5", TypedNumber.Write(1234567.5m, German, false));
        // -0.125 to two places gives -0,13, so a midpoint rounds away from zero; negative zero is
        // written without a sign.
        Assert.Equal("-0,13", TypedNumber.Write(-0.125m, German, 2));
        Assert.Equal("0", TypedNumber.Write(-0.0m, German));
        // Three decimal places is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => TypedNumber.Write(1m, German, 3));
    }

    [Fact]
    public void A_number_range_is_read_from_its_two_ends_and_a_reversed_one_is_none()
    {
        // Both ends are read like single numbers, so "20,5" is 20.5 and the American culture reads
        // "1.125" as 1.125.
        Assert.Equal(new NumberRange(10m, 20.5m), NumberRange.Read("10..20,5"));
        Assert.Equal(new NumberRange(null, 5m), NumberRange.Read("..5"));
        Assert.Equal(new NumberRange(1.125m, null), NumberRange.Read("1.125..", American));
        // Reversed or unreadable ends make no range.
        Assert.Null(NumberRange.Read("20..10"));
        Assert.Null(NumberRange.Read("1..x"));
    }

    [Fact]
    public void A_password_is_pronounceable_letters_then_digits()
    {
        var generator = new PronounceablePasswordGenerator();

        // Length 10 gives five letters alternating consonant and vowel, the first capitalised,
        // then five digits.
        Assert.Matches(new Regex("^[BCDFGHJKLMNPQRSTVWXZ][aeiouy][bcdfghjklmnpqrstvwxz][aeiouy][bcdfghjklmnpqrstvwxz][0-9]{5}$"), generator.GenerateSingle(10));
        Assert.Equal([7, 7, 7], generator.GenerateMultiple(7, 3).Select(password => password.Length));
    }

    [Fact]
    public void Values_compare_as_a_conditional_write_compares_them()
    {
        // Null, an empty string and an empty collection compare alike; sequences compare in order,
        // sets regardless of order, and strings with case.
        Assert.True(ValueComparison.Same("", null));
        Assert.True(ValueComparison.Same(null, new List<int>()));
        Assert.True(ValueComparison.Same(new[] { 1, 2 }, new List<int> { 1, 2 }));
        Assert.False(ValueComparison.Same(new[] { 1, 2 }, new[] { 2, 1 }));
        Assert.True(ValueComparison.Same(new HashSet<int> { 1, 2 }, new HashSet<int> { 2, 1 }));
        Assert.False(ValueComparison.Same("a", "A"));
    }

    [Fact]
    public void Several_failures_in_one_result_are_validation_failures_only()
    {
        var first = ResultError.Validation("First", "First.");
        var second = ResultError.Validation("Second", "Second.");

        // Several validation failures fold into one result whose Error is the first.
        Assert.Equal(first, Result.Failure([first, second]).Error);
        // Mixing in any other kind of failure, or passing none, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Result<int>.Failure([first, ResultError.NotFound("Gone", "Gone.")]));
        Assert.Throws<ArgumentException>(() => Result.Failure(Array.Empty<ResultError>()));
    }
}
