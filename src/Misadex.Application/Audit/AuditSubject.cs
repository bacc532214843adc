namespace Misadex.Application.Audit;

/// <summary>
/// Whose data an audit record is about: a person, a company, a policy, a
/// correspondence draft. The kind is the table; the identifier is the row.
/// Subjects are kept as values on the record so that the chain survives the
/// erasure of the row it describes.
/// </summary>
public sealed record AuditSubject
{
    /// <summary>
    /// Only Of and OfSet construct subjects. Kind is not checked here; BuildRecord refuses a blank
    /// one when a record is made.
    /// </summary>
    private AuditSubject(string kind, string? identifier)
    {
        Kind = kind;
        Identifier = identifier;
    }

    public static AuditSubject Of(string kind, string identifier) => new(kind, identifier);

    /// <summary>
    /// A request that names no single row — a report, a filtered listing, a
    /// bulk export — is about the table: it has no identifier, and must not
    /// pretend one.
    /// </summary>
    public static AuditSubject OfSet(string kind) => new(kind, null);

    /// <summary>
    /// The kind of subject being read or written.
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// Null marks a subject made by OfSet: a set, not a row.
    /// </summary>
    public string? Identifier { get; }
}
