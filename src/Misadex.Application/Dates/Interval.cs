namespace Misadex.Application.Dates;

/// <summary>
/// The double stop joining two smart dates into a range - <c>1.3.2024..</c>,
/// <c>..1.3.2024</c>, or both ends <c>1.3.2024..1.4.2024</c>.
/// </summary>
public static class Interval
{
   /// <summary>
   /// The double stop joining the two dates.
   /// </summary>
   public const string Sign = "..";

   /// <summary>
   /// The range written from its two ends: both ends joined by the double
   /// stop, a lone start followed by it, a lone end preceded by it, and an
   /// empty string where neither is given.
   /// </summary>
   public static string Written(string? start, string? end)
   {
      var first = !string.IsNullOrWhiteSpace(start);
      var last = !string.IsNullOrWhiteSpace(end);
      // The no-break space keeps the double stop on the line of what comes before it; blank ends
      // count as missing.
      return first && last ? $"{start}\u00A0{Sign} {end}"
         : first ? start + "\u00A0.."
         : last ? ".." + "\u00A0" + end
         : string.Empty;
   }

   /// <summary>
   /// The range shown with each end as <see cref="ShortDate.Shown"/> shows it,
   /// the end left out where it is not known.
   /// </summary>
   public static string Shown(DateOnly start, DateOnly? end, DateOnly today, System.Globalization.CultureInfo culture)
   {
      var shown = ShortDate.Shown(start, today, culture);
      return Written(shown, end is { } last ? ShortDate.Shown(last, today, culture) : null);
   }

   /// <summary>
   /// The two ends of the typing - the start and the end, each ready to hand
   /// over to <see cref="SmartDate"/>. A typing without a double stop is both
   /// ends at once. Nothing where the text is empty, has more than one double
   /// stop, or three stops in a row.
   /// </summary>
   public static IntervalEnds? Split(string? text)
   {
      // Catching a lone double stop here keeps Split from ever returning two missing ends.
      if (IsEmpty(text))
         return null;
      // Trimmed before searching, so the positions found hold for the text that is cut.
      var typed = text!.Trim();
      var at = typed.IndexOf(Sign, StringComparison.Ordinal);
      // Without a double stop the same text is both ends, so a named period spans from its first
      // day to its last.
      if (at < 0)
         return new IntervalEnds(typed, typed);
      var after = at + Sign.Length;
      // A third stop right after the sign, as in 1.3...5, or a second sign reads as none rather
      // than splitting at the wrong stop.
      return after < typed.Length && typed[after] == '.'
         || typed.IndexOf(Sign, after, StringComparison.Ordinal) >= 0
            ? null
            : new IntervalEnds(End(typed[..at]), End(typed[after..]));
   }

   /// <summary>
   /// True for a blank typing or a lone double stop.
   /// </summary>
   public static bool IsEmpty(string? text) =>
      string.IsNullOrWhiteSpace(text) || text.Trim() == Sign;

   // One end, trimmed; a blank end is none.
   static string? End(string typed) =>
      typed.Trim() is { Length: > 0 } trimmed ? trimmed : null;
}

/// <summary>
/// The two ends <see cref="Interval.Split"/> gets out of an interval - the
/// start and the end, either of which may be missing.
/// </summary>
public readonly record struct IntervalEnds(string? Start, string? End);
