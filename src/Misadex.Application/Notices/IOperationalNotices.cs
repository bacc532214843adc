namespace Misadex.Application.Notices;

/// <summary>Operational notices raised from a use case and read back later.</summary>
public interface IOperationalNotices
{
    /// <summary>Raises a notice.</summary>
    public void Raise(OperationalNotice notice);

    /// <summary>Resolves the open notice with <paramref name="notice"/>'s key, when there is one,
    /// with <paramref name="resolution"/> saying what fixed it.</summary>
    public void Resolve(OperationalNotice notice, string resolution);
}
