using System.Globalization;
using System.Text.RegularExpressions;

namespace Misadex.Application.Dates;
/// <summary>
/// A date as it is typed: its day, month and year in the order of the short
/// date pattern, the year - or the month and the year - left out where they
/// are today's.
/// </summary>
public static class SmartDate
{
   /// <summary>
   /// The date the text is typed as, or none where it is not one: one to
   /// three runs of digits, split by anything but letters, read as the day,
   /// the month and the year in the order <paramref name="format"/> gives
   /// them. Two runs leave out the year, one the month too; a year of one or
   /// two digits is in today's century.
   /// </summary>
   /// <param name="format">
   /// The short date pattern the typing follows; the current culture's where
   /// none is given.
   /// </param>
   public static DateOnly? Read(string? text, DateOnly today, string? format = null)
   {
      if (string.IsNullOrWhiteSpace(text) || text.Any(char.IsLetter))
         return null;
      var runs = Regex.Matches(text, "[0-9]+").Select(run => run.Value).ToList();
      if (runs.Count is 0 or > 3)
         return null;
      var pattern = format ?? CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
      // The parts typed - all three, the day and the month, or the day
      // alone - in the order their letters first stand in the pattern.
      var parts = "dMy"
         .Where(part => runs.Count == 3 || part == 'd' || (runs.Count == 2 && part == 'M'))
         .OrderBy(part => pattern.IndexOf(part) is var at and >= 0 ? at : int.MaxValue);
      int day = today.Day, month = today.Month, year = today.Year;
      foreach (var (part, run) in parts.Zip(runs))
      {
         if (!int.TryParse(run, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return null;
         if (part == 'd')
            day = number;
         else if (part == 'M')
            month = number;
         else
            year = run.Length <= 2 ? today.Year / 100 * 100 + number : number;
      }
      return year is >= 1 and <= 9999 && month is >= 1 and <= 12
         && day >= 1 && day <= DateTime.DaysInMonth(year, month)
         ? new DateOnly(year, month, day)
         : null;
   }
}
