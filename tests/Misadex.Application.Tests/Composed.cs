using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Misadex.Application.Audit;
using Misadex.Application.Example;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Notices;
using Misadex.Application.Security;
using Misadex.Application.Stubs;

namespace Misadex.Application.Tests;

/// <summary>
/// The library as the example's host composes it, over the stand-ins, on a clock the test moves; a test
/// signs someone in, runs a use case in a scope of its own and reads what the stores now hold.
/// </summary>
internal sealed class Composed
{
    /// <summary>
    /// ClaimedPermissions reads this claim type, and As writes it, so the two must agree.
    /// </summary>
    public const string PermissionClaim = "permission";

    public Composed(Action<IServiceCollection>? alter = null)
    {
        // The example's composition goes first and the test's own registrations after. A
        // registration added later is the one resolved for a single service, so alter, which runs
        // last, can replace anything.
        var services = ExampleHost.Compose(new ServiceCollection());
        services.AddSingleton<TimeProvider>(Clock);
        services.AddSingleton<IOperationalNotices>(Notices);
        services.AddSingleton<ISignInPermissions, ClaimedPermissions>();
        alter?.Invoke(services);
        // ValidateOnBuild makes a registration that cannot be resolved fail here, when the host is
        // built. ValidateScopes makes a scoped service asked of the root provider throw, so Get
        // suits singletons only, and use cases go through Run.
        Provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    /// <summary>
    /// The fake clock stands still until a test calls Advance, so every timestamp in a test is this
    /// instant unless the test moves it.
    /// </summary>
    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero));

    public RaisedNotices Notices { get; } = new();

    public ServiceProvider Provider { get; }

    /// <summary>
    /// Trail reads the in-memory store directly, so it still works when a test replaces
    /// IAuditStore.
    /// </summary>
    public IReadOnlyList<AuditRecord> Trail => Get<InMemoryAuditStore>().Records;

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Signs in <paramref name="id"/>, named after it, holding the permissions named.</summary>
    public Composed As(string id, params Permission[] holds) => SignIn(new ClaimsPrincipal(new ClaimsIdentity(
        [new Claim(ExampleHost.IdentityClaim, id), new Claim("name", id), .. holds.Select(held => new Claim(PermissionClaim, held.Name))],
        "test")));

    /// <summary>Signs in <paramref name="id"/> as an administrator, by the example's bootstrap rule.</summary>
    public Composed AsAdministrator(string id) => SignIn(ExampleHost.Person(id, id, ExampleHost.ItAdministrators));

    public Composed SignIn(ClaimsPrincipal principal)
    {
        // SignedInPrincipal is a singleton. A sign-in holds for every later scope until the next
        // SignIn or As.
        Get<SignedInPrincipal>().Principal = principal;
        return this;
    }

    public async Task<TResult> Run<TService, TResult>(Func<TService, Task<TResult>> step) where TService : notnull
    {
        // A fresh scope per step makes scoped services, such as the current user, read the
        // principal and the stores anew. Otherwise a grant or a sign-in made between steps would
        // go unseen.
        await using var scope = Provider.CreateAsyncScope();
        return await step(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task Run<TService>(Func<TService, Task> step) where TService : notnull
    {
        await using var scope = Provider.CreateAsyncScope();
        await step(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Whether whoever is signed in holds <paramref name="permission"/> now.</summary>
    public Task<bool> Holds(Permission permission) =>
        Run<ICurrentUser, bool>(user => Task.FromResult(user.HasPermission(permission)));

    /// <summary>Records a grant as if it had been made before the test: call it before anyone's access is read.</summary>
    public Task Granted(string person, params string[] profiles) => Get<IGrantedAccessStore>().SaveAsync(new AccessGrant(
        new UserIdentity(person), person, profiles.ToHashSet(StringComparer.Ordinal), new UserIdentity("before"), Clock.GetUtcNow()));
}

/// <summary>The host's own answer to who holds what: a permission claim on the sign-in.</summary>
internal sealed class ClaimedPermissions : ISignInPermissions
{
    /// <summary>
    /// A permission is held only if the sign-in carries a permission claim whose value is the
    /// permission's name.
    /// </summary>
    public bool Holds(ClaimsPrincipal user, Permission permission) => user.HasClaim(Composed.PermissionClaim, permission.Name);
}

/// <summary>The host's notices, open ones kept.</summary>
internal sealed class RaisedNotices : IOperationalNotices
{
    /// <summary>
    /// Only notices that are raised and not yet resolved stay in this list.
    /// </summary>
    public List<OperationalNotice> Open { get; } = [];

    public void Raise(OperationalNotice notice) => Open.Add(notice);

    /// <summary>
    /// Removes the notice by equality. A notice never raised is ignored.
    /// </summary>
    public void Resolve(OperationalNotice notice, string resolution) => Open.Remove(notice);
}
