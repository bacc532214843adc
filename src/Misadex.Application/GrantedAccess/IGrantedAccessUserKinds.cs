/*
 * Gives the user kinds a person has, each expressed as a Permission.
 */
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

public interface IGrantedAccessUserKinds
{
    public Task<IReadOnlySet<Permission>> KindsOfAsync(UserIdentity person, CancellationToken ct = default);
}
