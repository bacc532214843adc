using System.Security.Cryptography;
using System.Text;

namespace Misadex.Application.Passwords;

/// <summary>
/// Generates passwords of alternating consonants and vowels, the first one
/// capitalized, followed by digits.
/// </summary>
public sealed class PronounceablePasswordGenerator : IPasswordGenerator
{
    private const string Vowels = "aeiouy";
    private const string Consonants = "bcdfghjklmnpqrstvwxz";
    private const string Digits = "1234567890";

    /// <summary>
    /// Length 7 gives 7 / 2 = 3 digits after four letters, consonant first, with only the first
    /// letter in upper case. Zero gives an empty string, and a negative length throws from the
    /// StringBuilder.
    /// </summary>
    public string GenerateSingle(int length)
    {
        var result = new StringBuilder(length);

        bool letters = true;
        bool consonant = true;
        bool capitalize = true;

        // The first half of the password is letters, the second half digits.
        int digitCount = length / 2;

        // Inside the loop, length counts the characters still to come after this one, so the last
        // digitCount places are digits.
        while (0 < length--)
        {
            if (length < digitCount)
                letters = false; // the second half is always digits

            if (letters)
            {
                char letter = consonant
                    ? Pick(Consonants)
                    : Pick(Vowels);

                if (capitalize)
                {
                    letter = char.ToUpperInvariant(letter);
                    capitalize = false;
                }

                result.Append(letter);
                consonant = !consonant;
            }
            else
            {
                result.Append(Pick(Digits));
            }
        }

        return result.ToString();
    }

    public IEnumerable<string> GenerateMultiple(int length, int quantity)
    {
        for (int i = 0; i < quantity; i++)
        {
            yield return GenerateSingle(length);
        }
    }

    /// <summary>
    /// A cryptographic draw whose upper bound is exclusive, so every character of the alphabet can
    /// come out.
    /// </summary>
    private static char Pick(string alphabet) =>
        alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
}
