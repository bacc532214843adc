using Misadex.Application.Security;

namespace Misadex.Application.People.ChangePreferences;

/// <summary>What changing a person's preferences means &#8212; minute 00006; design doc &#167;3.4, &#167;6.</summary>
/// <param name="Person">Whose preferences are changed.</param>
/// <param name="Language">The language preference, or <see langword="null"/> to leave it untouched.</param>
/// <param name="ColourMode">The colour-mode preference, or <see langword="null"/> to leave it untouched.</param>
/// <param name="Whole">
/// Whether both preferences are settled as given &#8212; a <see langword="null"/> then clears the preference.
/// </param>
public sealed record ChangePreferencesInput(
    UserIdentity Person,
    string? Language = null,
    string? ColourMode = null,
    bool Whole = false);
