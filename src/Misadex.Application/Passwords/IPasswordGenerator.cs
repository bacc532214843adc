namespace Misadex.Application.Passwords;

/// <summary>Generates temporary passwords.</summary>
public interface IPasswordGenerator
{
    /// <summary>Generates a single password with specified length.</summary>
    string GenerateSingle(int length);

    /// <summary>Generates the set of passwords with specified length.</summary>
    IEnumerable<string> GenerateMultiple(int length, int quantity);
}
