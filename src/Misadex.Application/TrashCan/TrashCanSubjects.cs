using Misadex.Application.Audit;

namespace Misadex.Application.TrashCan;

/// <summary>
/// How the trash can writes itself in an audit trail.
/// </summary>
/// <remarks>
/// The trash can's activity is audited against the records it moves, not
/// against the trash can as something it owns, so one trail keeps the life and
/// the afterlife of a record together.
/// </remarks>
public static class TrashCanSubjects
{
    /// <summary>
    /// The kind of subject the trash can's own bookkeeping is written under.
    /// </summary>
    public const string TrashCan = "TrashCan";

    /// <summary>
    /// The subject the trash can writes of a record: the same subject the
    /// record is written under, so the trash can's deeds and the record's deeds
    /// are read as one trail.
    /// </summary>
    internal static AuditSubject OfRecord(TrashCanReference record) =>
        AuditSubject.Of(record.Kind, record.Id);
}
