namespace Misadex.Application.Persistence;

/// <summary>The concurrency stamp, for what several users could edit at once.</summary>
public interface IVersioned
{
    /// <summary>The concurrency stamp: <c>0</c> about a row not yet written, taken from the store
    /// from then on.</summary>
    long Version { get; set; }
}
