using Misadex.Application.Audit;
using Misadex.Application.Audit.AuditDetails;
using Misadex.Application.Audit.ReadAuditTrail;
using Misadex.Application.Failures;
using Misadex.Application.GrantedAccess;
using Misadex.Application.GrantedAccess.ChangeAccess;
using Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;
using Misadex.Application.GrantedAccess.GrantAccess;
using Misadex.Application.GrantedAccess.ListGrantablePeople;
using Misadex.Application.GrantedAccess.ListGrantedAccess;
using Misadex.Application.GrantedAccess.ReadGrantedAccessSettings;
using Misadex.Application.GrantedAccess.RevokeAccess;
using Misadex.Application.People;
using Misadex.Application.People.ActivatePerson;
using Misadex.Application.People.ChangePreferences;
using Misadex.Application.People.DeactivatePerson;
using Misadex.Application.People.ListPeople;
using Misadex.Application.People.ReadPerson;
using Misadex.Application.Security;
using Misadex.Application.TrashCan;
using Misadex.Application.TrashCan.ListTrashCan;
using Misadex.Application.TrashCan.PurgeFromTrashCan;
using Misadex.Application.TrashCan.ReadTrashCanEntry;
using Misadex.Application.TrashCan.RestoreFromTrashCan;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Misadex.Application;

/// <summary>
/// Where the Application layer registers its services.
///
/// It lives in the product's own code rather than in libraries/Framework, for
/// the same reason the operators and each use case live here: a module's
/// services and their dependencies are that module's. What a module
/// registering touches besides - ICurrentUser, which the host makes scoped -
/// the host supplies.
///
/// A use case raises a failure through IFailureText, which needs a string
/// localizer: the host registers that once, for every use case, with
/// AddFailureText.
///
/// libraries are deliberately self-contained: each call registers the services
/// its use cases declare as primary constructors. A product that needs cross-
/// cutting behaviour around them - logging, validation, caching - decorates
/// those; it does not change the constructors.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the audit trail's use cases, which read: who may read the
    /// trail is a judgement a product makes, so it is an argument here rather
    /// than a decision this Framework makes.
    ///
    /// ReadAuditDetails and EraseAuditDetails are what they are by how they fail
    /// without it registered: they depend on the store, so they resolve - to
    /// DetailsUnavailable - only with it. This overload registers the trail's
    /// alone, for an application that keeps a trail of bare entries.
    /// </summary>
    public static IServiceCollection AddMisadexAudit(this IServiceCollection services, Permission readTheTrail, string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(readTheTrail);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        // A factory is used because the permission and code are plain values, not services.
        // ICurrentUser is resolved per scope, so each request sees its own sign-in.
        services.AddScoped(provider => new ReadAuditTrail(
            readTheTrail,
            notPermittedCode,
            provider.GetRequiredService<ICurrentUser>(),
            provider.GetRequiredService<IAuditReader>(),
            provider.GetRequiredService<IAuditTrail>()));

        return services;
    }

    /// <summary>
    /// Registers the trail's use cases together with the details, reusing the
    /// trail's core where the use case is the same: the details belong to the
    /// entries, and what may read them, and what may erase them, are each a
    /// judgement a product makes. The store is Application's port; its
    /// implementation - EF Core, in a Framework - is the host's to supply; left
    /// out, they report DetailsUnavailable.
    ///
    /// They are registered with TryAdd, so a host whose application needs the
    /// details to count as changed - and refreshes an open session on it -
    /// registers its own: the three use cases inject this Framework's concrete
    /// types, which the host cannot repeat. A host that registers its own first
    /// wins; this overload's registrations then change nothing.
    /// </summary>
    public static IServiceCollection AddMisadexAudit(
        this IServiceCollection services,
        Permission readTheTrail, string trailNotPermittedCode,
        Permission readTheDetails, string detailsNotPermittedCode,
        Permission eraseTheDetails, string eraseNotPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(readTheDetails);
        ArgumentNullException.ThrowIfNull(eraseTheDetails);
        ArgumentException.ThrowIfNullOrWhiteSpace(detailsNotPermittedCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(eraseNotPermittedCode);

        // This call null-checks services, readTheTrail and trailNotPermittedCode. The details' own
        // arguments are checked above first, so a bad one throws before anything is registered.
        AddMisadexAudit(services, readTheTrail, trailNotPermittedCode);

        // The store is resolved with GetService, so a missing IAuditDetailsStore gives null
        // instead of failing resolution. The use case is then still built and reports
        // DetailsUnavailable. It also receives readTheTrail, so reading details involves the
        // trail's permission as well.
        services.TryAddScoped(provider => new ReadAuditDetails(
            readTheTrail,
            readTheDetails,
            detailsNotPermittedCode,
            provider.GetRequiredService<ICurrentUser>(),
            provider.GetRequiredService<IAuditTrail>(),
            provider.GetService<IAuditDetailsStore>()));

        services.TryAddScoped(provider => new EraseAuditDetails(
            eraseTheDetails,
            eraseNotPermittedCode,
            provider.GetRequiredService<ICurrentUser>(),
            provider.GetRequiredService<IAuditTrail>(),
            provider.GetService<IAuditDetailsStore>()));

        return services;
    }

    /// <summary>
    /// Registers the settings of how a sign-in may choose what it is granted,
    /// together with the use cases that read and change them.
    ///
    /// The product declares its access profiles - what a sign-in may be granted -
    /// and names the permissions its people are granted. A role added later is
    /// one more constant in those, and no change here.
    ///
    /// Profiles none of which carries the permission that changes the setting
    /// are refused here, at startup, rather than at the first request.
    /// </summary>
    public static IServiceCollection AddMisadexGrantedAccess(
        this IServiceCollection services, DeclaredAccessProfiles profiles, Permission mayChangeSettings, string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(mayChangeSettings);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        // A profile that carries no change of the setting leaves the policy unable to
        // fail with something as actionable as FORBIDDEN: a rule naming it falls
        // through to grant nothing, and the policy to the error below.
        if (!profiles.All.Any(profile => profile.Carries(mayChangeSettings)))
        {
            throw new ArgumentException(
                $"No declared access profile carries '{mayChangeSettings}', the permission that changes granted access's setting.",
                nameof(profiles));
        }

        // The GrantedAccessUser that could do this - resolving, per tenant, what
        // one sign-in is granted from the setting - is the host's to register: it
        // reads a store and is for a host with it. Without one, what each sign-in
        // is granted stays what the host decided by other means.
        services.AddSingleton(profiles);
        // The profiles, permission and code are fixed once here for every scope that reads them.
        services.AddSingleton(new GrantedAccessRegistration(profiles, mayChangeSettings, notPermittedCode));
        // TryAdd is used because AddMisadexDeactivation adds the same default. Whichever runs
        // first registers it, and a refresh already put in place by AddMisadexGrantedAccessUser is
        // kept.
        services.TryAddSingleton(GrantedAccessRefresh.Default);
        services.AddSingleton<GrantedAccessSnapshot>();

        services.AddScoped<ListGrantedAccess>();
        services.AddScoped<ListGrantablePeople>();

        // Two people lists: one narrow - id, name, a short ways to tell them
        // apart - may be what a permission a sign-in holds allows where the full
        // one is not. Registered with host overrides.
        services.TryAddScoped<ListPeople>();
        services.TryAddScoped<ReadPerson>();

        services.AddScoped<GrantAccess>();
        services.AddScoped<RevokeAccess>();
        services.AddScoped<ChangeAccess>();

        services.AddScoped<ReadGrantedAccessSettings>();
        services.AddScoped<ChangeGrantedAccessSettings>();

        return services;
    }

    /// <summary>
    /// Registers what a sign-in is granted as given by the setting AddMisadexGrantedAccess
    /// registered, per tenant: ICurrentUser, GrantedAccessUserSettings and
    /// GrantedAccessRefresh become this Framework's own, in place of whatever the
    /// host registered for them, and the user every request or connection carries
    /// its sign-in on is the host's something that maps it - RemoteCurrentUser, or
    /// a host's own - registered instead.
    ///
    /// The host supplies the claim type carrying each role name (SAML's role
    /// attribute, OIDC's realm roles - its choice): installed at configuration,
    /// the settings are for a specific host, whose products are the sign-in
    /// providers it trusts - which providers those are is a tenant's story, so
    /// this cannot be a default here.
    /// </summary>
    public static IServiceCollection AddMisadexGrantedAccessUser(this IServiceCollection services, Action<GrantedAccessUserSettings>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // AddMisadexGrantedAccess declares the profiles; a bootstrap rule naming one
        // they aren't goes loud here, at startup rather than at the first request
        // (its comment). Found among the instances the registration put in the
        // collection - registration order is no longer the whole story, since both
        // calls live in the host's settings.
        var profiles = services
            .Select(service => service.ImplementationInstance)
            .OfType<DeclaredAccessProfiles>()
            .FirstOrDefault()
                ?? throw new InvalidOperationException(
                    $"Call {nameof(AddMisadexGrantedAccess)}, which declares the access profiles, before {nameof(AddMisadexGrantedAccessUser)}.");

        var user = new GrantedAccessUserSettings();
        // These checks run on the result whether or not configure was given, so relying on the
        // defaults alone must still satisfy them.
        configure?.Invoke(user);

        // Reported under configure's name, since the settings object exists only inside this call.
        ArgumentException.ThrowIfNullOrWhiteSpace(user.IdentityClaim, nameof(configure));
        // Zero is refused along with negative intervals, so the refresh interval is always a
        // positive span.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(user.RefreshInterval, TimeSpan.Zero, nameof(configure));

        // Each bootstrap rule must name a declared profile. The first one that doesn't is
        // reported, and an empty Bootstrap list passes.
        var unknown = user.Bootstrap.FirstOrDefault(rule => profiles.Find(rule.Profile) is null);
        if (unknown is not null)
        {
            throw new ArgumentException(
                $"A bootstrap rule gives '{unknown.Profile}', which no access profile is declared as.", nameof(configure));
        }

        // The instance registered is the one just validated; later changes to it are not checked
        // again.
        services.AddSingleton(user);
        // Replace swaps out whichever GrantedAccessRefresh is already registered, or adds one if
        // none is, so the configured interval wins over the default from AddMisadexGrantedAccess
        // or AddMisadexDeactivation. Because those use TryAdd, calling either of them after this
        // one keeps this refresh too.
        services.Replace(ServiceDescriptor.Singleton(new GrantedAccessRefresh(user.RefreshInterval)));
        services.AddScoped<GrantedAccessUser>();
        // ICurrentUser is forwarded to the scoped GrantedAccessUser, so both resolve to the same
        // object within a scope. It is an added descriptor, not a replacement: a single resolve
        // takes the last ICurrentUser registered, so a host registration made after this call
        // still wins.
        services.AddScoped<ICurrentUser>(provider => provider.GetRequiredService<GrantedAccessUser>());
        return services;
    }

    /// <summary>
    /// Registers the settings of registering who may not be registered as people
    /// yet on sign-in, together with the middleware that does it once per
    /// request: a request whose sign-in may not be known on another one - its
    /// title changed, its claims replaced - re-registers it rather than trusting
    /// the row already there.
    ///
    /// People does not know these values, so this is where the mapping from a
    /// sign-in's claims to IdentityMapping is supplied: before the mapping - the
    /// host's, e.g. the SAML name mapping - runs.
    /// </summary>
    public static IServiceCollection AddMisadexSignInRegister(this IServiceCollection services, Action<SignInRegisterSettings>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var settings = new SignInRegisterSettings();
        configure?.Invoke(settings);

        ArgumentException.ThrowIfNullOrWhiteSpace(settings.IdentityClaim, nameof(configure));
        // Unlike the refresh interval, zero is accepted here; only a negative SeenInterval throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(settings.SeenInterval, TimeSpan.Zero, nameof(configure));

        services.AddSingleton(settings);
        services.AddSingleton<SignInRecorder>();
        services.TryAddSingleton<IKnownPeople, SignInRegisterPeople>();

        return services;
    }

    /// <summary>
    /// Registers the declaration of a listing of people, together with the listing
    /// use cases over it.
    ///
    /// People holds what its own declarations needed of the rest of the
    /// application - translations, a preferences reader, a correlation id, the
    /// shared JSON options - and those are the host's; so are the reader of the
    /// people themselves and the claim that says who made the request. This is the
    /// part People supplies: the authorisation around what its use cases do with
    /// them.
    ///
    /// Optional: without it People's listing is refused outright
    /// (PeopleListUnavailable) rather than everyone's being readable.
    ///
    /// NarrowListing supplied means the host listed MisadexPerson already - deriving
    /// the narrow row instead of reading a second table.
    /// </summary>
    public static IServiceCollection AddMisadexPeopleList(this IServiceCollection services,
        Permission mayList, string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(mayList);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        // The permission and code reach the listing use cases only through this singleton.
        services.AddSingleton(new PeopleListRegistration(mayList, notPermittedCode));

        // TryAdd, because AddMisadexGrantedAccess registers the same two use cases.
        services.TryAddScoped<ListPeople>();
        services.TryAddScoped<ReadPerson>();

        return services;
    }

    /// <summary>
    /// Registers the declaration of what may be chosen between, together with the
    /// use case: a sign-in without the permission given may not choose, whatever
    /// the offer. Optional in that, without it, ChangePreferences is not registered
    /// and a host's requests to choose are an endpoint it does not have.
    /// </summary>
    public static IServiceCollection AddMisadexPersonPreferences(this IServiceCollection services,
        Permission mayChangeOthers, string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(mayChangeOthers);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        services.AddSingleton(new PreferencesRegistration(mayChangeOthers, notPermittedCode));
        // ChangePreferences is registered nowhere else in this class, so without this call it
        // cannot be resolved.
        services.AddScoped<ChangePreferences>();

        return services;
    }

    /// <summary>
    /// Registers the declaration of what may be said of what may be done - kept as
    /// its own registration, like the others, so a host can hold the permissions
    /// and codes of its own settings in one place - together with the two use
    /// cases. Optional: without it neither is registered, and a sign-in that's been
    /// given up remains as anyone else, whatever the host puts over the group
    /// cache.
    /// </summary>
    public static IServiceCollection AddMisadexDeactivation(this IServiceCollection services,
        Permission mayDeactivate, string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(mayDeactivate);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        // The deactivation use cases read their permission and code from this singleton.
        services.AddSingleton(new DeactivationRegistration(mayDeactivate, notPermittedCode));
        services.TryAddSingleton(GrantedAccessRefresh.Default);
        services.AddSingleton<DeactivationSnapshot>();

        services.AddScoped<DeactivatePerson>();
        services.AddScoped<ActivatePerson>();

        return services;
    }

    /// <summary>
    /// Registers the general markupless failure text fallback: one the
    /// application owns that any message's closing of the gap an operator
    /// introduces earns, in the part general past Application's own catalogue
    /// and any product's further ones - before a placeholder's name. Optional,
    /// but an empty one is the same as none: the catalogue holds its own
    /// fallbacks once, and carrying this in that place is what the fallback
    /// insists.
    ///
    /// It's a fallback and not a category - one host's brand means nothing
    /// for another's; a product that brands its messages markup wraps a
    /// general fallback in a subclass that appends the mark.
    /// </summary>
    public static IServiceCollection AddFailureTextFallback<TFallback>(this IServiceCollection services)
        where TFallback : class, IFailureTextFallback
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddEnumerable adds the same TFallback once, however often this is called, while
        // different fallbacks accumulate. FailureText receives them all, in registration order,
        // through GetServices.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IFailureTextFallback, TFallback>());
        return services;
    }

    /// <summary>
    /// TCatalogue is only the type the string localizer is keyed on, so it needs no constraint. The
    /// logger and localizer come from the root provider because IFailureText is a singleton.
    /// </summary>
    public static IServiceCollection AddFailureText<TCatalogue>(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Singleton: IFailureText carries no per-request state - the detail buffer
        // is per call - so a message's invented-price test runs once per process
        // rather than per request.
        services.AddSingleton<IFailureText>(provider => new FailureText(
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FailureText>>(),
            provider.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer<TCatalogue>>(),
            provider.GetServices<IFailureTextFallback>()));

        return services;
    }

    /// <summary>
    /// Registers what a module says about its own trash can, together with
    /// what is shared among them and the use cases over the when built
    /// together.
    ///
    /// What each kind's rows and records are is the registration's words: the
    /// delete that first wins - the server's, its filter and for how long it
    /// holds them back - and the restore's obstacles. Who may delete is this
    /// Framework's: MayDelete, whose answer every request's preview of a
    /// delete inherits.
    ///
    /// A host that registers its own implementation of a use case or a rules
    /// object - in place of this Framework's - registers it first: these use
    /// TryAdd.
    /// </summary>
    public static IServiceCollection AddMisadexTrashCan(this IServiceCollection services,
        Action<TrashCanRegistration> register)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(register);

        var registration = new TrashCanRegistration();
        // The caller fills the registration before Check runs. Check runs before the registration
        // is added, so a registration that fails it leaves the collection untouched.
        register(registration);
        registration.Check();
        services.AddSingleton(registration);

        // Each kind's rules, registered under the type it declared: the two use
        // cases resolve whichever their kind declared, and the registration
        // holds the table that resolves a kind there without naming it. TryAdd
        // - AddMisadexUsers' own rules, a module's - a product's overrides - win.
        foreach (var rulesType in registration.Kinds.Values.Select(kind => kind.RulesType).OfType<Type>())
        {
            services.TryAddScoped(rulesType);
        }

        // TryAdd, so a host ITrashCan registered before this call replaces TrashCanDeleter.
        services.TryAddScoped<ITrashCan, TrashCanDeleter>();

        services.TryAddScoped<ListTrashCan>();
        services.TryAddScoped<ReadTrashCanEntry>();
        services.TryAddScoped<RestoreFromTrashCan>();
        services.TryAddScoped<PurgeFromTrashCan>();

        return services;
    }
}
