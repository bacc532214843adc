namespace Misadex.Application.Notices;

/// <summary>
/// An operational notice: the <b>System</b> it concerns, what happened in
/// <b>Message</b>, and an optional system-specific <b>Value</b> beside it.
/// </summary>
public sealed record OperationalNotice
{
    public OperationalNotice(string System, string Message,
        string? Value = null, NoticePriority Priority = NoticePriority.Normal)
    {
        // Value and Priority are taken as given; a null Value means none.
        this.Value = Value;
        this.Priority = Priority;

        // Checked by the same rule as the init accessors, so a blank System or Message throws
        // whether it comes by constructor or by a with-expression.
        this.System = Present(System,
            "A notice names the system it concerns.");
        this.Message = Present(Message,
            "A notice says what happened.");
    }

    /// <summary>
    /// The system-specific value, and <c>null</c> where there is none.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// How urgent the notice is, <see cref="NoticePriority.Normal"/> by
    /// default.
    /// </summary>
    public NoticePriority Priority { get; init; }

    /// <summary>
    /// The system the notice concerns.
    /// </summary>
    public string System
    {
        get => field;
        init => field = Present(value,
            "A notice names the system it concerns.");
    }

    /// <summary>
    /// What the notice says.
    /// </summary>
    public string Message
    {
        get => field;
        init => field = Present(value,
            "A notice says what happened.");
    }

    public void Deconstruct(out string System, out string Message,
        out string? Value, out NoticePriority Priority)
    {
        System = this.System;
        Message = this.Message;
        Value = this.Value;
        Priority = this.Priority;
    }

    /// <summary>
    /// Null, empty and whitespace-only all count as absent; a present value is kept untrimmed.
    /// </summary>
    static string Present(string? value, string rule)
        => string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException(rule)
            : value;
}
