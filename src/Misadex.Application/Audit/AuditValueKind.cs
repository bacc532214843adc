namespace Misadex.Application.Audit;

/// <summary>What a before-and-after detail's value is, so it can be shown as what it is.</summary>
public enum AuditValueKind
{
    /// <summary>Words.</summary>
    Text,

    /// <summary>A number.</summary>
    Number,

    /// <summary>Yes or no.</summary>
    YesNo,

    /// <summary>A calendar date.</summary>
    Date,

    /// <summary>Clock time.</summary>
    Time,

    /// <summary>An instant in time.</summary>
    Moment,

    /// <summary>A duration or interval of time.</summary>
    Duration,

    /// <summary>Several values at once.</summary>
    List,
}
