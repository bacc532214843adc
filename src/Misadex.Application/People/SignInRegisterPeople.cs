/*
 * Answers the list of known people and single lookups from the sign-in register, turning each
 * register entry into a known person.
 */
namespace Misadex.Application.People;

using System.Collections.ObjectModel;
using Misadex.Application.Security;

/// <summary>
/// The people known from the sign-in register, sorted by name.
/// </summary>
internal sealed class SignInRegisterPeople : IKnownPeople
{
    private readonly ISignInRegister _register;

    public SignInRegisterPeople(ISignInRegister register)
    {
        _register = register;
    }

    public async Task<IReadOnlyList<KnownPerson>> ListAsync(CancellationToken ct = default)
    {
        var people = new List<KnownPerson>();

        // Sorts by name, ignoring case in the current culture, then by identity ordinally, so
        // people with the same name still come out in a fixed order.
        people.AddRange((await _register.ListAsync(ct))
            .Select(person => person.AsKnownPerson())
            .OrderBy(person => person.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(person => person.Identity.Value, StringComparer.Ordinal));

        return new ReadOnlyCollection<KnownPerson>(people);
    }

    public async Task<KnownPerson?> FindAsync(UserIdentity identity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Gives null when the register returns no entry for that identity.
        return (await _register.ReadAsync(identity, ct))?.AsKnownPerson();
    }
}
