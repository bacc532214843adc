using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Audit;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Misadex.Application.Stubs;
using Misadex.Application.TrashCan;

namespace Misadex.Application.Example;

/// <summary>
/// The host's part: what a product declares and registers to compose Misadex.Application - its
/// permissions and profiles, its records in the trash can, its catalogue of failure texts - over the
/// stand-ins in stubs/ where a product has its database.
/// </summary>
public static class ExampleHost
{
    public static readonly Permission GrantAnywhere = new("GrantAnywhere");
    public static readonly Permission GrantScreens = new("GrantScreens");
    public static readonly Permission ChangeAccessSettings = new("ChangeAccessSettings");
    public static readonly Permission ReadTrail = new("ReadTrail");
    public static readonly Permission ReadDetails = new("ReadDetails");
    public static readonly Permission EraseDetails = new("EraseDetails");
    public static readonly Permission ListPeople = new("ListPeople");
    public static readonly Permission ChangeOthersPreferences = new("ChangeOthersPreferences");
    public static readonly Permission Deactivate = new("Deactivate");
    public static readonly Permission BrowseTrash = new("BrowseTrash");
    public static readonly Permission PurgeTrash = new("PurgeTrash");
    public static readonly Permission EditScreens = new("EditScreens");

    public const string NotPermitted = "NotPermitted";
    public const string IdentityClaim = "sub";
    public const string RoleClaim = "role";
    public const string ItAdministrators = "it-admin";

    /// <summary>The administrator, and one area: its super and one more profile.</summary>
    public static DeclaredAccessProfiles Profiles { get; } = new(
        new AccessProfile("Administrator", GrantAnywhere),
        new AccessArea("Screens",
            new AccessProfile("ScreensSuper", GrantScreens, ChangeAccessSettings, ReadTrail, ReadDetails, EraseDetails,
                ListPeople, ChangeOthersPreferences, Deactivate, BrowseTrash, PurgeTrash, EditScreens),
            GrantScreens,
            new AccessProfile("ScreenEditor", EditScreens)));

    /// <summary>Registers the library as the host does, with every part it offers.</summary>
    public static IServiceCollection Compose(IServiceCollection services)
    {
        services.AddLogging();
        services.AddSingleton(TimeProvider.System);
        services.AddLocalization();
        services.AddMisadexStubs();
        services.AddScoped<IAuditTrail, AuditTrail>();

        services.AddMisadexAudit(ReadTrail, NotPermitted, ReadDetails, NotPermitted, EraseDetails, NotPermitted);
        services.AddMisadexGrantedAccess(Profiles, ChangeAccessSettings, NotPermitted);
        services.AddMisadexGrantedAccessUser(user =>
        {
            user.IdentityClaim = IdentityClaim;
            user.Bootstrap.Add(BootstrapRule.Claim("Administrator", RoleClaim, ItAdministrators));
        });
        services.AddMisadexSignInRegister(register =>
        {
            register.IdentityClaim = IdentityClaim;
            register.NameClaim = "name";
        });
        services.AddMisadexPeopleList(ListPeople, NotPermitted);
        services.AddMisadexPersonPreferences(ChangeOthersPreferences, NotPermitted);
        services.AddMisadexDeactivation(Deactivate, NotPermitted);
        services.AddMisadexTrashCan(trash => trash
            .Rights(BrowseTrash, PurgeTrash, NotPermitted)
            .Kind<Screen>("Screen", kind => kind.Rules<ScreenRules>().Secret("apiKey", "ports.secret").Dropping("apiKey")
                .KeptFor(TimeSpan.FromDays(30)))
            .Kind<ScreenLog>("ScreenLog", kind => kind.KeptNotRestorable("Screens.LogNotRestorable").KeptFor(TimeSpan.FromDays(7))));
        services.AddFailureText<Catalogue>();
        return services;
    }

    /// <summary>A signed-in person as the host's sign-in hands them over.</summary>
    public static ClaimsPrincipal Person(string id, string name, params string[] roles) => new(new ClaimsIdentity(
        [new Claim(IdentityClaim, id), new Claim("name", name), .. roles.Select(role => new Claim(RoleClaim, role))],
        "example"));
}

/// <summary>The catalogue of failure texts, in Catalogue.resx.</summary>
public sealed class Catalogue;

/// <summary>A screen the product shows content on; its key is a secret, and a restored one is given a new one.</summary>
public sealed record Screen(string Name, string Location, string ApiKey, IReadOnlyList<ScreenPort> Ports);

/// <summary>A connection of a screen, with its own secret.</summary>
public sealed record ScreenPort(string Kind, string Secret);

/// <summary>What a screen reported; kept in the trash can, never restored.</summary>
public sealed record ScreenLog(string Text);

/// <summary>A screen comes back only to a location still in use.</summary>
public sealed class ScreenRules : IRestoreRules<Screen>
{
    public const string LocationRetired = "Screens.LocationRetired";

    public Task<IReadOnlyList<ResultError>> FindObstaclesAsync(DeletedRecord<Screen> deleted, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ResultError>>(deleted.Record.Location == "Retired"
            ? [ResultError.BusinessRule(LocationRetired, $"{deleted.Record.Name} stood in a retired location.")]
            : []);
}
