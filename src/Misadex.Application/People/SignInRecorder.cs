namespace Misadex.Application.People;

using System.Collections.Concurrent;
using System.Security.Claims;
using Misadex.Application.Notices;
using Misadex.Application.Security;
using Microsoft.Extensions.Logging;

/// <summary>
/// Saves the people who show up, as the app runs, in the sign-in register.
///
/// <see cref="SignedInAsync"/> is for when somebody's sign-in finishes, and
/// <see cref="SeenAsync"/> for every request after that. A sighting is only written again once
/// <see cref="SignInRegisterSettings.SeenInterval"/> has passed since the last one, so that not
/// every request becomes a save.
///
/// The register is not what answers for somebody signing in. A store fault is caught and logged,
/// so nobody is kept out when the register is down.
/// </summary>
public sealed class SignInRecorder
{
    private readonly ISignInRegister _register;
    private readonly SignInRegisterSettings _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<SignInRecorder> _logger;
    private readonly IOperationalNotices? _notices;
    /// <summary>
    /// This holds one entry per identity, compared ordinally, and entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _written = new(StringComparer.Ordinal);

    public SignInRecorder(
        ISignInRegister register,
        SignInRegisterSettings settings,
        TimeProvider time,
        ILogger<SignInRecorder> logger,
        IOperationalNotices? notices = null)
    {
        _register = register;
        _settings = settings;
        _time = time;
        _logger = logger;
        _notices = notices;
    }

    public static readonly OperationalNotice NotRecorded = new(
        "SignIn", "A sign-in could not be recorded in the sign-in register", null, NoticePriority.Low);

    /// <summary>
    /// Saves a fresh sign-in. Somebody signing in may be somebody who has never been seen before,
    /// so this is always written, whatever was remembered last.
    /// </summary>
    public Task SignedInAsync(ClaimsPrincipal principal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(principal);

        var signIn = Read(principal);

        return signIn is null ? Task.CompletedTask : WriteAsync(signIn, ct);
    }

    /// <summary>
    /// Saves that somebody has been seen again, unless that has already happened within
    /// <see cref="SignInRegisterSettings.SeenInterval"/>.
    /// </summary>
    public Task SeenAsync(ClaimsPrincipal principal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(principal);

        var signIn = Read(principal);

        // Only successful writes leave a time here, so a failed write is tried again on the next
        // request. With a one-hour interval and a write at 10:00, a request at 10:30 is skipped
        // and one at 11:00 is written.
        return signIn is null ||
               (_written.TryGetValue(signIn.Identity.Value, out var at) &&
                _time.GetUtcNow() - at < _settings.SeenInterval)
            ? Task.CompletedTask
            : WriteAsync(signIn, ct);
    }

    private SignIn? Read(ClaimsPrincipal principal)
    {
        var identity = Value(principal, _settings.IdentityClaim);

        // Without an identity claim nothing is written at all.
        return identity is null
            ? null
            : new SignIn(
                new UserIdentity(identity),
                _settings.NameClaim is { } nameClaim ? Value(principal, nameClaim) : null,
                _settings.UserNameClaims.Select(claim => Value(principal, claim)).FirstOrDefault(value => value is not null));
    }

    private static string? Value(ClaimsPrincipal principal, string claim)
    {
        var value = principal.FindFirst(claim)?.Value;

        // A blank or whitespace claim counts as missing, so the next claim in UserNameClaims is
        // tried.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private async Task WriteAsync(SignIn signIn, CancellationToken ct)
    {
        var now = _time.GetUtcNow();

        try
        {
            await _register.RecordAsync(signIn, now, ct);

            // The stamp is set only after RecordAsync returns, so a failed save is never taken for
            // a recent sighting.
            _written[signIn.Identity.Value] = now;

            _notices?.Resolve(NotRecorded, "Sign-ins are recorded again.");
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            _logger.LogWarning(failure, "The sign-in register could not record the person signed in.");

            _notices?.Raise(NotRecorded);
        }
    }
}
