namespace Misadex.Application.Audit;

/// <summary>Reads entries back, newest first.</summary>
public interface IAuditReader
{
    /// <summary>Entries, most recent first, <paramref name="skip"/> passed over and <paramref name="take"/> read.</summary>
    /// <remarks>A page, not a window: the trail only grows, and a screen that loads all of it on opening
    /// grows without bound too.</remarks>
    Task<IReadOnlyList<AuditRecord>> ReadNewestFirstAsync(
        int skip, int take, CancellationToken ct = default);
}
