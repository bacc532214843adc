using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;

/// <summary>
/// Changes how granted access decides who may grant what.
/// </summary>
public sealed class ChangeGrantedAccessSettings
{
    /// <summary>
    /// Both the refusal and the change are audited under this name.
    /// </summary>
    private const string Operation = "ChangeGrantedAccessSettings";

    private readonly GrantedAccessRegistration registration;
    private readonly ICurrentUser currentUser;
    private readonly IGrantedAccessStore store;
    private readonly IAuditTrail auditTrail;
    private readonly TimeProvider time;

    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="registration">The registration.</param>
    /// <param name="currentUser">The current user.</param>
    /// <param name="store">The store.</param>
    /// <param name="auditTrail">The audit trail.</param>
    /// <param name="time">The time provider.</param>
    public ChangeGrantedAccessSettings(
        GrantedAccessRegistration registration,
        ICurrentUser currentUser,
        IGrantedAccessStore store,
        IAuditTrail auditTrail,
        TimeProvider time)
    {
        this.registration = registration;
        this.currentUser = currentUser;
        this.store = store;
        this.auditTrail = auditTrail;
        this.time = time;
    }

    /// <summary>
    /// Run the use case.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The saved settings.</returns>
    public async Task<Result<GrantedAccessSettings>> ExecuteAsync(
        ChangeGrantedAccessSettingsInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The subject is the settings as a whole, not one person.
        var subject = AuditSubject.OfSet("GrantedAccessSettings");

        // Checked first, so nothing is built or saved for a caller without the permission; the
        // refusal is audited with the registration's code.
        if (!this.currentUser.HasPermission(this.registration.MayChangeSettings))
        {
            var error = ResultError.Unauthorized(
                this.registration.NotPermittedCode,
                "The current user does not hold the permission required to change granted access's setting.");
            await this.auditTrail.RefusedAsync(Operation, subject, error.Code, cancellationToken);
            return Result<GrantedAccessSettings>.Failure(error);
        }

        // The whole settings are replaced, stamped with who changed them and when.
        var settings = new GrantedAccessSettings(
            input.SupersMayGrantSuper,
            this.currentUser.EffectiveIdentity,
            this.time.GetUtcNow(),
            this.currentUser.EffectiveName);

        // Saved before the audit, so a failing save writes no performed entry.
        await this.store.SaveSettingsAsync(settings, cancellationToken);
        await this.auditTrail.PerformedAsync(Operation, subject, cancellationToken);

        return Result<GrantedAccessSettings>.Success(settings);
    }
}
