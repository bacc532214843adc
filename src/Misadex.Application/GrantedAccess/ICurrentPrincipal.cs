using System.Security.Claims;

namespace Misadex.Application.GrantedAccess;

/// <summary>The principal currently acting.</summary>
public interface ICurrentPrincipal
{
    /// <summary>
    /// Exposes raw claims, where ICurrentUser answers through permissions.
    /// </summary>
    public ClaimsPrincipal Principal { get; }
}
