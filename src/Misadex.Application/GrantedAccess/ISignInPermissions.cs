using System.Security.Claims;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>Read-only view of whether a user holds a permission.</summary>
public interface ISignInPermissions
{
    /// <summary>
    /// Takes the principal as an argument, so it can answer for any user, not just the current one.
    /// </summary>
    public bool Holds(ClaimsPrincipal user, Permission permission);
}
