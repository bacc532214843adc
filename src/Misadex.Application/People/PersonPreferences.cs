using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// One person's recorded interface choices — the <see cref="Language"/> their interface is
    /// shown in and the <see cref="ColourMode"/> they chose — with who set it last and when.
    /// Either choice may be left to the host's default, held as <c>null</c>.
    /// </summary>
    /// <param name="Person">The person the choices are of.</param>
    /// <param name="Language">The person's chosen language, or <c>null</c> for the host's default.</param>
    /// <param name="ColourMode">The person's chosen interface colouring, or <c>null</c> for the host's default.</param>
    /// <param name="ChangedBy">Who last set the choices.</param>
    /// <param name="ChangedAt">When they were last set, on the host's clock.</param>
    /// <param name="ChangedByName">The name of who set the choices, when known.</param>
    public sealed record PersonPreferences(UserIdentity Person, string? Language, string? ColourMode,
        UserIdentity ChangedBy, DateTimeOffset ChangedAt, string? ChangedByName = null);
}
