namespace Misadex.Application.Audit;

/// <summary>Codes for the ways the detail-erasure can refuse its input.</summary>
public static class AuditFailures
{
    /// <summary>No subject was named: its kind or its identifier is missing.</summary>
    public const string SubjectRequired = "Audit.SubjectRequired";

    /// <summary>Erasing details says why, and gave none.</summary>
    public const string ReasonRequired = "Audit.ReasonRequired";
}
