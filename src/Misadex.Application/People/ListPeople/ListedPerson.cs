namespace Misadex.Application.People.ListPeople;

/// <summary>A person as the register shows them: who they are and what they may do.</summary>
/// <param name="Deactivated">
/// Whether the person is deactivated &#8212; only an administrator is shown that.
/// <see cref="Profiles"/> is nothing meanwhile: a deactivated person keeps no access while
/// deactivated, so whatever rights are shown for them describe what is not in force.
/// </param>
/// <param name="LastSeen">
/// When the person was last seen (an account's sign-in), or <see langword="null"/> where that
/// is not known &#8212; against a person's <b>institution</b> never (the institution service
/// records no sign-ins).
/// </param>
public sealed record ListedPerson(
    KnownPerson Person,
    IReadOnlyList<Security.AccessProfile> Profiles,
    bool Deactivated,
    DateTimeOffset? LastSeen)
{
    /// <summary>Whether the person is not deactivated and holds no access profile.</summary>
    public bool HoldsNothingShown => !Deactivated && Profiles.Count == 0;
}
