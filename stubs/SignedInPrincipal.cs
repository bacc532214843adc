// Stands in for the host's signed-in user (ICurrentPrincipal), which a web host reads off the request.
// Used by the example and the tests.
using System.Security.Claims;
using Misadex.Application.GrantedAccess;

namespace Misadex.Application.Stubs;

/// <summary>The signed-in principal, which the caller sets; nobody is signed in until it does.</summary>
public sealed class SignedInPrincipal : ICurrentPrincipal
{
    public ClaimsPrincipal Principal { get; set; } = new(new ClaimsIdentity());
}
