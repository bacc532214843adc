namespace Misadex.Application.GrantedAccess;

/// <summary>
/// How often the recorded grants are re-read so their reconciliation with the code is kept up to date, whether a
/// grant is recorded straight away or code that declares a new grant has only just been deployed.
/// </summary>
public sealed record GrantedAccessRefresh(TimeSpan Interval)
{
    /// <summary>Every five minutes.</summary>
    public static GrantedAccessRefresh Default { get; } = new(TimeSpan.FromMinutes(5));
}
