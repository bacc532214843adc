namespace Misadex.Application.Dates;
/// <summary>
/// Converts between a building's own local wall time and an instant in UTC,
/// by the building's <see cref="TimeZoneInfo"/>.
/// </summary>
public static class LocalMoment
{
   const char TrueMinus = '−';
   /// <summary>
   /// The instant in UTC for a wall time in the building's time.
   /// </summary>
   public static DateTime ToUtc(DateOnly date, TimeOnly time, TimeZoneInfo zone)
   {
      ArgumentNullException.ThrowIfNull(zone);
      // The Unspecified kind lets the conversion take it as the zone's wall time; a Local or Utc
      // kind would throw for any other zone.
      var wallclock = date.ToDateTime(time, DateTimeKind.Unspecified);
      if (zone.IsAmbiguousTime(wallclock))
      {
         // A wall time the clock shows twice takes the greater offset: the
         // first time it is shown, before the clock goes back.
         var later = zone.GetAmbiguousTimeOffsets(wallclock).Max();
         // With offsets of +1 and +2 hours, 02:30 becomes 00:30 UTC.
         return DateTime.SpecifyKind(wallclock - later, DateTimeKind.Utc);
      }
      // ConvertTimeToUtc throws on a skipped time, so such a time is handled here first.
      if (zone.IsInvalidTime(wallclock))
      {
         // A wall time the clock skips takes the offset in force a day
         // before.
         var before = zone.GetUtcOffset(wallclock.AddDays(-1));
         // Moving from +1 to +2 hours at 02:00, 02:30 becomes 01:30 UTC, which reads as 03:30
         // after the change.
         return DateTime.SpecifyKind(wallclock - before, DateTimeKind.Utc);
      }
      return TimeZoneInfo.ConvertTimeToUtc(wallclock, zone);
   }
   /// <summary>
   /// The wall date and time an instant reads as in the building's time: an
   /// instant kept as what its kind says, a <see cref="DateTimeKind.Unspecified"/>
   /// one taken for UTC.
   /// </summary>
   public static (DateOnly Date, TimeOnly Time) FromUtc(DateTime instant, TimeZoneInfo zone)
   {
      ArgumentNullException.ThrowIfNull(zone);
      // ConvertTimeFromUtc throws on a Local kind, so the instant is made UTC first.
      var local = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(instant), zone);
      return (DateOnly.FromDateTime(local), TimeOnly.FromDateTime(local));
   }
   /// <summary>
   /// The building's time zone by name: its IANA id, else the IANA id its
   /// Windows id converts to, else the Windows id itself.
   /// </summary>
   public static string ZoneName(TimeZoneInfo zone)
   {
      ArgumentNullException.ThrowIfNull(zone);
      return zone.HasIanaId
         ? zone.Id
         : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana)
            ? iana
            : zone.Id;
   }
   /// <summary>
   /// A Local kind is converted by the machine's own zone, not the building's.
   /// </summary>
   static DateTime AsUtc(DateTime instant) => instant.Kind switch
   {
      DateTimeKind.Utc => instant,
      DateTimeKind.Local => instant.ToUniversalTime(),
      _ => DateTime.SpecifyKind(instant, DateTimeKind.Utc),
   };
   /// <summary>
   /// The instant's offset from UTC in the building's time: the bare
   /// <c>UTC</c> where there is none, else <c>UTC</c> plus the offset, signed
   /// by <see cref="TrueMinus"/> for a westerly zone, its hours unpadded and
   /// its minutes added only where there are any: <c>UTC+2</c>,
   /// <c>UTC−9:30</c>.
   /// </summary>
   public static string Offset(DateTime instant, TimeZoneInfo zone)
   {
      ArgumentNullException.ThrowIfNull(zone);
      var offset = zone.GetUtcOffset(AsUtc(instant));
      if (offset == TimeSpan.Zero)
         return "UTC";
      // The sign is kept apart, so hours and minutes show unsigned: −9:30 gives 9 and 30.
      var magnitude = offset.Duration();
      var sign = offset < TimeSpan.Zero ? TrueMinus : '+';
      // Invariant formatting keeps the digits the same whatever the current culture.
      return magnitude.Minutes == 0
         ? FormattableString.Invariant($"UTC{sign}{magnitude.Hours}")
         : FormattableString.Invariant($"UTC{sign}{magnitude.Hours}:{magnitude.Minutes:00}");
   }
}
