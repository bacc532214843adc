using System.Globalization;

namespace Misadex.Application.Dates;
/// <summary>
/// How a date reads by the culture's own <see cref="DateTimeFormatInfo.ShortDatePattern"/>,
/// its year left out where it is the current one.
/// </summary>
public static class ShortDate
{
   readonly record struct Token(string Text, bool IsPart);
   /// <summary>
   /// How this date reads in this culture, its year left out where it is
   /// the year of <paramref name="today"/>.
   /// </summary>
   public static string Shown(DateOnly date, DateOnly today, CultureInfo culture)
   {
      ArgumentNullException.ThrowIfNull(culture);
      var format = culture.DateTimeFormat.ShortDatePattern;
      var calendar = culture.DateTimeFormat.Calendar;
      // Years are compared in the culture's calendar, the one its pattern shows the year in.
      var sameYear = calendar.GetYear(date.ToDateTime(TimeOnly.MinValue)) == calendar.GetYear(today.ToDateTime(TimeOnly.MinValue));
      return date.ToString(sameYear ? WithoutYear(format) : format, culture);
   }
   /// <summary>
   /// <paramref name="pattern"/> with its year and the separator beside it gone.
   /// </summary>
   public static string WithoutYear(string pattern)
   {
      ArgumentNullException.ThrowIfNull(pattern);
      var tokens = Tokens(pattern);
      // The first run of y's is the year, whatever its length.
      var year = tokens.FindIndex(token => token.IsPart && token.Text[0] == 'y');
      if (year < 0)
         return pattern;
      var last = tokens.FindLastIndex(token => token.IsPart);
      var first = tokens.FindIndex(token => token.IsPart);
      int from, through;
      // dd.MM.yyyy drops .yyyy to give dd.MM; anything after the year goes too.
      if (year == last && year != first)
      {
         // A trailing year: its separator was the one before it.
         from = year - 1;
         while (from > 0 && !tokens[from - 1].IsPart)
               from--;
         through = tokens.Count - 1;
      }
      else
      {
         // A leading year goes with everything before it and the separator after it, so yyyy-MM-dd
         // gives MM-dd; a middle year takes the separator after it, so MM yyyy dd gives MM dd.
         from = year == first ? 0 : year;
         through = year;
         while (through + 1 < tokens.Count && !tokens[through + 1].IsPart)
               through++;
      }
      tokens.RemoveRange(from, through - from + 1);
      var shown = string.Concat(tokens.Select(token => token.Text));
      // A .NET single-character format is a standard one, so a yearless
      // pattern of a lone part is spelled out with the specifier.
      return shown.Length == 1 ? $"%{shown}" : shown;
   }
   // A run of one repeated letter is one part; every other character, an
   // escaped one or a quoted group with its quotes, is a separator, and
   // separators next to each other join into one.
   static List<Token> Tokens(string pattern)
   {
      var tokens = new List<Token>();
      for (var i = 0; i < pattern.Length;)
      {
         var c = pattern[i];
         var from = i;
         // Only ASCII letters are format parts; any other letter counts as a separator.
         if (char.IsAsciiLetter(c))
         {
            while (i < pattern.Length && pattern[i] == c)
               i++;
            tokens.Add(new Token(pattern[from..i], IsPart: true));
            continue;
         }
         if (c is '"' or '\'')
         {
            // A quoted group runs to its closing quote, or to the end where none closes it.
            i = pattern.IndexOf(c, i + 1);
            i = i < 0 ? pattern.Length : i + 1;
         }
         else if (c == '\\' && i + 1 < pattern.Length)
            i += 2;
         else
            i++;
         var text = pattern[from..i];
         // Joining keeps exactly one separator token between parts, which the index arithmetic of
         // the removal relies on.
         if (tokens.Count > 0 && !tokens[^1].IsPart)
            tokens[^1] = tokens[^1] with { Text = tokens[^1].Text + text };
         else
            tokens.Add(new Token(text, IsPart: false));
      }
      return tokens;
   }
}
