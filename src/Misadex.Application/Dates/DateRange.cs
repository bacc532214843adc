namespace Misadex.Application.Dates;

/// <summary>
/// The closed range between two whole days, either end of which may stay
/// open, but not both. <see cref="Start"/> and <see cref="End"/> give the
/// points in time: the start of the first day and the start of the day after
/// the last.
/// </summary>
public readonly record struct DateRange : IEquatable<DateRange>
{
   public DateRange(DateOnly? first, DateOnly? last)
   {
      // A range open at both ends would hold every day, so at least one end is required.
      if (first is null && last is null)
         throw new ArgumentException("A period has a first day, a last day or both.",
            nameof(first));
      // Ends are inclusive, so a first day equal to the last is a single day; only a reversed pair
      // throws.
      if (first is { } firstDay && last is { } lastDay && firstDay > lastDay)
         throw new ArgumentException(
            $"A period's last day, {last}, is before its first, {first}.",
            nameof(last));
      First = first;
      Last = last;
   }

   /// <summary>
   /// The first day in the period, or none where the period is open at its
   /// start.
   /// </summary>
   public DateOnly? First { get; }

   /// <summary>
   /// The last day in the period, or none where the period is open at its
   /// end.
   /// </summary>
   public DateOnly? Last { get; }

   /// <summary>True where either end of the period is open.</summary>
   public bool IsOpen => First is null || Last is null;

   /// <summary>The moment the first day starts, or none where it is not known.</summary>
   public DateTime? Start => First?.ToDateTime(TimeOnly.MinValue);

   /// <summary>
   /// The moment the last day ends, or none where it is not known or already
   /// the end of the clock.
   /// </summary>
   public DateTime? End => Last is { } last && last < DateOnly.MaxValue
      ? last.AddDays(1).ToDateTime(TimeOnly.MinValue)
      : null;

   /// <summary>The single day.</summary>
   public static DateRange Day(DateOnly day) => new(day, day);

   /// <summary>The Monday-to-Sunday week holding the day.</summary>
   public static DateRange Week(DateOnly day)
   {
      // Days back to Monday: Sunday (0) goes back 6, Monday (1) back 0, Wednesday (3) back 2.
      var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
      return new(monday, monday.AddDays(6));
   }

   /// <summary>The calendar month holding the day.</summary>
   public static DateRange Month(DateOnly day)
   {
      var first = new DateOnly(day.Year, day.Month, 1);
      // The day before the next month's first is the month's last: February 2024 ends on 29
      // February.
      return new(first, first.AddMonths(1).AddDays(-1));
   }

   /// <summary>The three-month quarter holding the day, its months taken in
   /// order from the year's first.</summary>
   public static DateRange Quarter(DateOnly day)
   {
      // Integer division lands on the quarter's first month: August (8) gives 7 / 3 * 3 + 1 = 7,
      // July.
      var first = new DateOnly(day.Year, (day.Month - 1) / 3 * 3 + 1, 1);
      return new(first, first.AddMonths(3).AddDays(-1));
   }

   /// <summary>The calendar year holding the day.</summary>
   public static DateRange Year(DateOnly day) =>
      new(new(day.Year, 1, 1), new(day.Year, 12, 31));

   /// <summary>
   /// The period a two-letter name means upon the day: the first letter the
   /// relative span (last, this, next), the second what it is measured in
   /// (week, month, quarter, year). Other letters name no period and read as
   /// none.
   /// </summary>
   public static DateRange? Named(string? text, DateOnly today)
   {
      // Case and surrounding blanks are ignored; any text not exactly two characters long names no
      // period.
      if (text?.Trim().ToLowerInvariant() is not { Length: 2 } name)
         return null;
      int? direction = name[0] switch
      {
         'l' or 's' => -1,
         'd' or 't' => 0,
         'n' => 1,
         _ => null,
      };
      if (direction is not { } step)
         return null;
      // The day is moved one whole unit per step before the period around it is taken: 15 May 2024
      // with a step of 1 in quarters moves to 15 August, giving 1 July to 30 September.
      return name[1] switch
      {
         'u' or 'w' => Week(today.AddDays(7 * step)),
         'm' => Month(today.AddMonths(step)),
         'k' or 'q' => Quarter(today.AddMonths(3 * step)),
         'y' or 'å' => Year(today.AddYears(step)),
         _ => null,
      };
   }

   /// <summary>
   /// True where the day falls in the period, an open end taking in every
   /// day on its side.
   /// </summary>
   public bool Contains(DateOnly day) =>
      (First is null || day >= First) && (Last is null || day <= Last);

   /// <summary>
   /// True where the day of the moment falls in the period, as
   /// <see cref="Contains(DateOnly)"/> reads it.
   /// </summary>
   public bool Contains(DateTime moment) => Contains(DateOnly.FromDateTime(moment));

   /// <summary>
   /// The range typed as two ends joined with <see cref="Interval.Sign"/>,
   /// either of which may be left out. Each end is a named period, its first
   /// or last day taken, or else a smart date. None where an end does not
   /// read or the first day is after the last.
   /// </summary>
   /// <param name="format">
   /// The short date pattern the typing follows, handed to the smart date.
   /// </param>
   public static DateRange? Read(string? text, DateOnly today, string? format = null)
   {
      if (Interval.Split(text) is not { } ends)
         return null;
      DateOnly? first = null, last = null;
      if (ends.Start is not null)
      {
         // A named start gives its first day, so a period typed alone, both ends then the same
         // text, covers all of it.
         first = Named(ends.Start, today)?.First ?? SmartDate.Read(ends.Start, today, format);
         if (first is null)
            return null;
      }
      if (ends.End is not null)
      {
         // A named end gives its last day.
         last = Named(ends.End, today)?.Last ?? SmartDate.Read(ends.End, today, format);
         if (last is null)
            return null;
      }
      // A reversed pair reads as none here rather than throwing from the constructor.
      if (first is { } opening && last is { } closed && opening > closed)
         return null;
      // Split never yields two missing ends, as a lone double stop is caught as empty, so the
      // constructor's both-open check does not fire here.
      return new DateRange(first, last);
   }
}
