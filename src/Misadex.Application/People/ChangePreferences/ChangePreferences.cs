using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.People.ChangePreferences;

/// <summary>
/// Keeps a person's preferences &#8212; minute 00006; design doc &#167;3.4, &#167;6, &#167;7.
///
/// <para>
/// A person keeps their own; administrating other people's preferences is a permission the
/// registration carries <b>unbound</b>. What the two preferences are, and which values each
/// accepts, is the administrator's to say, <i>later</i> &#8212; minute 00007 is the register
/// this joins, and the sound of it is theirs too. Until they do, the
/// <strong>installation</strong> defaults stand: the stored preferences are recorded against
/// the <b>person</b>, naming no institution, and the installation has settled neither
/// preference &#8212; minute 00007 ruled against an institution holding an installation's
/// values across institutions.
/// </para>
/// </summary>
public sealed class ChangePreferences
{
    private const string Operation = "ChangePreferences";

    private readonly PreferencesRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IPersonPreferencesStore _store;
    private readonly IAuditTrail _auditTrail;
    private readonly TimeProvider _time;

    /// <summary>Creates the use case with the registration it gets its permissions from.</summary>
    public ChangePreferences(
        PreferencesRegistration registration,
        ICurrentUser currentUser,
        IPersonPreferencesStore store,
        IAuditTrail auditTrail,
        TimeProvider time)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _auditTrail = auditTrail;
        _time = time;
    }

    /// <summary>
    /// The colour-mode preferences the administrator may say &#8212; minute 00007: the system's
    /// own light and dark surfaces, choosable per person.
    /// </summary>
    public static IReadOnlyList<string> ColourModes { get; } = ["system", "light", "dark"];

    /// <summary>Applies the upheld part of the input to the person's preferences, and says back what now holds.</summary>
    public async Task<Result<PersonPreferences>> ExecuteAsync(
        ChangePreferencesInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A colour mode outside the vocabulary is refused there and then (design doc §6).
        if (input.ColourMode is { } mode && !ColourModes.Contains(mode, StringComparer.Ordinal))
        {
            // This is returned before the permission check and without an audit entry. The match
            // is ordinal, so "Dark" is refused.
            return Result<PersonPreferences>.Failure(ResultError.Validation(
                "People.UnknownPreference",
                "'" + mode + "' is no colour-mode preference.",
                "ColourMode",
                null));
        }

        var subject = AuditSubject.Of("Preferences", input.Person.Value);
        // Changing one's own preferences needs no permission; only another person's needs
        // MayChangeOthers, and that refusal is audited.
        if (input.Person != _currentUser.EffectiveIdentity && !_currentUser.HasPermission(_registration.MayChangeOthers))
        {
            var error = ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to change another person's preferences.",
                null);
            await _auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<PersonPreferences>.Failure(error);
        }

        // current is null where nothing is stored yet, so an untouched preference then saves as
        // null. Example: with Language "en" and ColourMode "dark" stored, input Language "fr" and
        // no colour mode saves "fr" and "dark" as a partial change, but "fr" and null when Whole.
        var current = await _store.ReadAsync(input.Person, cancellationToken);
        // An untouched preference stands as it is: a whole settling writes both.
        var preferences = new PersonPreferences(
            input.Person,
            input.Whole ? input.Language : input.Language ?? current?.Language,
            input.Whole ? input.ColourMode : input.ColourMode ?? current?.ColourMode,
            _currentUser.EffectiveIdentity,
            _time.GetUtcNow(),
            _currentUser.EffectiveName);
        // The record names the changing user and the time, not the person; the performed entry
        // follows only a completed save.
        await _store.SaveAsync(preferences, cancellationToken);
        await _auditTrail.PerformedAsync(Operation, subject, cancellationToken);
        return Result<PersonPreferences>.Success(preferences);
    }
}
