using Misadex.Application.Security;

namespace Misadex.Application.People.DeactivatePerson;

/// <summary>What deactivating a person means &#8212; minute 00004; design doc &#167;4.4, &#167;7.</summary>
/// <param name="Person">
/// Whose in-person access is deactivated. The register records only that a person is
/// deactivated, not why &#8212; no reason is asked.
/// </param>
/// <param name="Name">
/// The person's display name as the caller knows it. Slice-scoped, like
/// <see cref="Deactivation.Name"/>.
/// </param>
public sealed record DeactivatePersonInput(UserIdentity Person, string? Name = null);
