/*
 * Returns the settings granted access keeps, but only to a user who holds the registration's
 * permission to change them. A user without it gets an Unauthorized failure, which is written to
 * the audit trail; a successful read writes no audit entry. Where the store holds no settings, the
 * defaults are returned instead.
 */
using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ReadGrantedAccessSettings;

/// <summary>Reads the settings granted access itself keeps, such as whether a super may grant the super profile.</summary>
public sealed class ReadGrantedAccessSettings
{
    private const string Operation = nameof(ReadGrantedAccessSettings);

    private readonly GrantedAccessRegistration _registration;
    private readonly ICurrentUser _currentUser;
    private readonly IGrantedAccessStore _store;
    private readonly IAuditTrail _auditTrail;

    public ReadGrantedAccessSettings(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail)
    {
        _registration = registration;
        _currentUser = currentUser;
        _store = store;
        _auditTrail = auditTrail;
    }

    /// <summary>Reads them, where the current user may change them; the defaults where nothing is recorded.</summary>
    public async Task<Result<GrantedAccessSettings>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The read is gated by the permission to change the settings, so the people who may see
        // them are exactly those who may change them.
        if (!_currentUser.HasPermission(_registration.MayChangeSettings))
        {
            var error = ResultError.Unauthorized(
                _registration.NotPermittedCode,
                "The current user does not hold the permission required to read granted access's setting.");
            await _auditTrail.RefusedAsync(Operation, AuditSubject.OfSet("GrantedAccessSettings"), error.Code, cancellationToken);
            return Result<GrantedAccessSettings>.Failure(error);
        }

        // A null from the store becomes GrantedAccessSettings.Default, so a successful result
        // always carries a value.
        return Result<GrantedAccessSettings>.Success((await _store.ReadSettingsAsync(cancellationToken)) ?? GrantedAccessSettings.Default);
    }
}
