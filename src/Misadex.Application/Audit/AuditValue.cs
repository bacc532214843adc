using System.Collections;
using System.Globalization;

namespace Misadex.Application.Audit;

/// <summary>
/// The value of one captured member, kept the way it was — not the way it is
/// shown: a number is a number, a date is a date, and a list is a list.
/// </summary>
public sealed record AuditValue(AuditValueKind Kind, object? Value)
{
    /// <summary>
    /// Whatever it is a value of. An object with members of its own is
    /// rejected.
    /// </summary>
    public static AuditValue From(object? value)
    {
        // Null gives null, not a value of null. In a list, a null element stays null.
        if (value is null) return null!;

        // String must come before IEnumerable, or text would be kept as a list of characters. An
        // unspecified DateTime is taken as UTC. A float or double at or beyond 7.9e28, or one that
        // is not finite, would overflow decimal, so it is kept as text: 1e29 becomes "1E+29", NaN
        // becomes "NaN".
        return value switch
        {
            string text => new(AuditValueKind.Text, text),
            char character => new(AuditValueKind.Text, character.ToString()),
            Guid identifier => new(AuditValueKind.Text, identifier.ToString()),
            Enum choice => new(AuditValueKind.Text, choice.ToString()),
            bool checkbox => new(AuditValueKind.YesNo, checkbox),
            byte or sbyte or short or ushort or int or uint or long or ulong
                or decimal => new(AuditValueKind.Number, Convert.ToDecimal(value, CultureInfo.InvariantCulture)),
            float or double => Floating(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            DateOnly date => new(AuditValueKind.Date, date),
            TimeOnly time => new(AuditValueKind.Time, time),
            DateTimeOffset moment => new(AuditValueKind.Moment, moment),
            DateTime instant => new(AuditValueKind.Moment, new DateTimeOffset(instant.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(instant, DateTimeKind.Utc)
                : instant)),
            TimeSpan duration => new(AuditValueKind.Duration, duration),
            // A list whose elements are not all values is refused whole.
            IEnumerable list => new(AuditValueKind.List, Items(list)),
            _ => throw new NotSupportedException($"The audit trail keeps texts, numbers, yes or no, dates, times, moments, durations and lists of these; not a {value.GetType().Name}. List the member as one of those — Member(name, record => record.Address.Street) — or Ignore it."),
        };

        // Nested lists are kept as lists of lists. One element that cannot be kept throws for the
        // whole list.
        static IReadOnlyList<AuditValue> Items(IEnumerable list) => [.. list.Cast<object?>().Select(From)];
    }

    /// <summary>
    /// A figure outside the range <see cref="decimal"/> holds — or one a float
    /// cannot say at all — is kept as the string of it.
    /// </summary>
    private static AuditValue Floating(double number) =>
        !double.IsFinite(number) || Math.Abs(number) >= 7.9e28
            ? new(AuditValueKind.Text, number.ToString(CultureInfo.InvariantCulture))
            : new(AuditValueKind.Number, (decimal)number);

    /// <summary>
    /// The member, as far as it can be kept; and where it cannot be kept at
    /// all, as the text of it. Null makes the same allowance — a record is kept
    /// as null only when the member itself was.
    ///
    /// A member the trail cannot keep must not be able to unkeep the rest of
    /// the record it belongs to.
    /// </summary>
    public static AuditValue? FromOrText(object? value)
    {
        try
        {
            // Only NotSupportedException is turned into text; a null value still gives null.
            return From(value);
        }
        catch (NotSupportedException)
        {
            // What the trail cannot keep by nature it keeps by its text.
            return new(AuditValueKind.Text, value?.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// Whether the trail would keep this type at all — the same decision
    /// <see cref="From"/> makes on a value, made on the type it is read from.
    /// </summary>
    public static bool CanKeep(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        // A nullable type is judged by the type it wraps.
        var value = Nullable.GetUnderlyingType(type) ?? type;

        // IsPrimitive also covers bool, char, float and double, all of which From keeps.
        if (value == typeof(string) || value.IsEnum || value.IsPrimitive ||
            value == typeof(decimal) || value == typeof(Guid) ||
            value == typeof(DateOnly) || value == typeof(TimeOnly) ||
            value == typeof(DateTime) || value == typeof(DateTimeOffset) || value == typeof(TimeSpan))
            // Native-sized integers are primitives 'From' does not keep.
            return value != typeof(nint) && value != typeof(nuint);

        // A list is kept when its elements are.
        var element = value.IsArray
            ? value.GetElementType()
            : value.GetInterfaces().Append(value)
                .FirstOrDefault(each => each.IsGenericType &&
                                        each.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

        // An element type of object is not among the kept types, so a list of object is refused.
        return element is not null && CanKeep(element);
    }
}
