using Misadex.Application.Security;

namespace Misadex.Application.People.ActivatePerson;

/// <summary>What activating a person means &#8212; minute 00004; design doc &#167;4.4, &#167;7.</summary>
public sealed record ActivatePersonInput(UserIdentity Person);
