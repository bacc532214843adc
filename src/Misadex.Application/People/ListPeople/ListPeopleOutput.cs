using Misadex.Application.Security;

namespace Misadex.Application.People.ListPeople;

/// <summary>
/// The people of the register, each with the access they hold, and what the current user may see of it.
/// </summary>
/// <param name="People">The registered people, in a stable order.</param>
/// <param name="Areas">
/// The access areas access profiles are defined for, in a stable order &#8212; a person page
/// offers an access profile of the area you may grant, not a global list.
/// </param>
/// <param name="ShowsAccess">
/// Whether the current user may see what access a person holds (design doc &#167;4.4) &#8212;
/// the access they hold, and the wish to leave. That visibility is about the
/// <b>institution</b> the person belongs to: institution staff in every institution, an
/// institution administrator in none; members see nothing. Deactivation is a
/// separate, wider matter, read from <see cref="IsAdministrator"/>.
/// </param>
/// <param name="IsAdministrator">
/// Whether the current user is an administrator of the whole application (design doc &#167;5)
/// &#8212; the one who may do a last administrator's deactivation.
/// </param>
/// <param name="KeepsDeactivations">
/// Whether the installation keeps deactivated people at all (the institution service, where
/// recording a <b>person</b>'s deactivation is not yet recorded). Where it does not, every
/// <see cref="ListedPerson.Deactivated"/> is <see langword="false"/> &#8212; and the page
/// must say not that no one is deactivated, but that deactivation is not kept here.
/// </param>
/// <param name="KnowsLastSeen">
/// Whether the installation knows when a person was last seen &#8212; an account's sign-in, in
/// memory or against Auth0; with the institution service held in memory too, none. A page must say
/// not that nobody was seen, but that it is not known here &#8212; and the trail not say *never*.
/// </param>
public sealed record ListPeopleOutput(
    IReadOnlyList<ListedPerson> People,
    IReadOnlyList<AccessArea> Areas,
    bool ShowsAccess,
    bool IsAdministrator,
    bool KeepsDeactivations,
    bool KnowsLastSeen);
