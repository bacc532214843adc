namespace Misadex.Application.Persistence;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Compares two values the way a conditional write compares the two sides of
/// a property: strings compare ordinally and an empty string equals an absent
/// value; collections compare by their items, and an empty collection equals
/// an absent value; everything else compares the way
/// <see cref="object.Equals(object, object)"/> does.
/// </summary>
public static class ValueComparison
{
    /// <summary>
    /// A string is itself an IEnumerable, so a string against a non-string collection compares its
    /// characters as items. A collection against something that is neither a collection nor null
    /// falls through to Equals.
    /// </summary>
    public static bool Same(object? first, object? second)
    {
        if (first is string left)
        {
            if (second is string right)
            {
                return string.Equals(left, right, StringComparison.Ordinal)
                    || (left.Length == 0 && right.Length == 0);
            }

            if (second is null)
            {
                return left.Length == 0;
            }

            if (second is IEnumerable other)
            {
                return SameItems(left, other);
            }

            return Equals(first, second);
        }

        // A null first value equals only null, an empty string or an empty collection.
        if (first is null)
        {
            if (second is string right)
            {
                return right.Length == 0;
            }

            if (second is IEnumerable empty)
            {
                return Items(empty).Count == 0;
            }

            return Equals(first, second);
        }

        if (first is IEnumerable list)
        {
            if (second is IEnumerable other)
            {
                return SameItems(list, other);
            }

            if (second is null)
            {
                return Items(list).Count == 0;
            }
        }

        return Equals(first, second);
    }

    // Two lists carry the same members with their count.
    private static bool SameItems(
        IEnumerable first,
        IEnumerable second)
    {
        var left = Items(first);
        var right = Items(second);

        // Counts are checked first, so Zip, which stops at the shorter list, never hides extra
        // items. In the membership loop below, matching every left item then leaves nothing
        // unmatched.
        if (left.Count != right.Count)
        {
            return false;
        }

        // Two lists compare member for member, in order.
        if (first is IList && second is IList)
        {
            // Items compare through Same, so nested strings and collections follow the same rules.
            return left.Zip(right).All(pair => Same(pair.First, pair.Second));
        }

        // Any other two collections — sets, dictionary entries — have no
        // order to speak of and compare by membership.
        var unmatched = new List<object?>(right);

        foreach (var item in left)
        {
            // Each match is removed so duplicates count. [1, 1, 2] against [1, 2, 2]: the second 1
            // finds no partner, so the result is false.
            var match = unmatched.FindIndex(other => Same(item, other));

            if (match < 0)
            {
                return false;
            }

            unmatched.RemoveAt(match);
        }

        return true;
    }

    private static List<object?> Items(IEnumerable items)
    {
        // A collection whose enumeration fails with an invalid operation is
        // compared as an empty collection rather than aborting the write.
        try
        {
            // Only InvalidOperationException is absorbed; any other exception from enumeration
            // propagates to the caller.
            return [.. items.Cast<object?>()];
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }
}
