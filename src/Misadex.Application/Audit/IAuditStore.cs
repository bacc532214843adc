namespace Misadex.Application.Audit;

/// <summary>Where audit entries are kept.</summary>
public interface IAuditStore
{
    /// <summary>Records an entry.</summary>
    Task AppendAsync(AuditRecord record, CancellationToken ct = default);
}
