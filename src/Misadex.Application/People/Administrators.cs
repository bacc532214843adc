/*
 * Decides whether a person is the only active administrator. IsLastActiveAsync checks the person's
 * own grant for the administrator profile, then calls AnyOtherActiveAsync, which scans every grant
 * for a different holder of that profile who is not deactivated.
 */
namespace Misadex.Application.People;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Security;

internal static class Administrators
{
    internal static async Task<bool> AnyOtherActiveAsync(
        UserIdentity person,
        GrantedAccessRegistration registration,
        IGrantedAccessStore grants,
        DeactivationSnapshot deactivations,
        CancellationToken cancellationToken)
    {
        var administration = registration.Profiles.Administrator.Name;

        // A null snapshot counts as nobody being deactivated.
        var deactivated = deactivations is null
            ? new HashSet<UserIdentity>()
            : await deactivations.ReadAsync(cancellationToken);

        // Persons compare by UserIdentity's value equality. Example: A and B both hold the
        // administrator profile and B is deactivated, so for A this returns false.
        return (await grants.ListAsync(cancellationToken)).Any(other =>
            other.Person != person
            && other.Profiles.Contains(administration)
            && !deactivated.Contains(other.Person));
    }

    internal static async Task<bool> IsLastActiveAsync(
        UserIdentity person,
        GrantedAccessRegistration registration,
        IGrantedAccessStore grants,
        DeactivationSnapshot deactivations,
        CancellationToken cancellationToken)
    {
        var grant = await grants.ReadAsync(person, cancellationToken);

        // Without a grant naming the administrator profile, nobody is the last administrator, and
        // no grants are listed.
        if (grant is null
            || !grant.Profiles.Contains(registration.Profiles.Administrator.Name))
        {
            return false;
        }

        // A deactivated holder is no administrator even when a grant still
        // names the profile, so the count of active administrators excludes
        // them.
        return !await AnyOtherActiveAsync(
            person,
            registration,
            grants,
            deactivations,
            cancellationToken);
    }
}
