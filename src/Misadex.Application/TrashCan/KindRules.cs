using Misadex.Application.Persistence;
using Misadex.Application.Results;
using Misadex.Application.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Misadex.Application.TrashCan;

/// <summary>
/// Resolves the application's <see cref="IKindRules"/> for a record of a given kind.
/// The rules are taken from the container by <see cref="TrashCanKind.RulesType"/> and wrapped in
/// <see cref="KindRules{TRecord}"/>, closed over the kind's record type.
/// </summary>
internal static class KindRules
{
    public static IKindRules? For(TrashCanKind kind, IServiceProvider services)
    {
        // Kinds with no rules type get null; PurgedRecords skips such kinds before calling this.
        if (kind.RulesType is null)
        {
            return null;
        }

        // Throws if the rules type is not registered in the container.
        var rules = services.GetRequiredService(kind.RulesType);
        // The only constructor argument is an IRestoreRules of the kind's record type, so the
        // registered rules must implement it; otherwise creation throws.
        return (IKindRules)Activator.CreateInstance(typeof(KindRules<>).MakeGenericType(kind.RecordType), rules)!;
    }
}

/// <summary>
/// A record's kind rules, for the store: it speaks in <see cref="TrashCanContents"/> and sees them
/// as the concrete record, and the application's own <see cref="IRestoreRules{TRecord}"/>.
/// </summary>
internal sealed class KindRules<TRecord>(IRestoreRules<TRecord> rules) : IKindRules where TRecord : class
{
    public Task<IReadOnlyList<ResultError>> FindObstaclesAsync(TrashCanContents contents, CancellationToken ct) =>
        rules.FindObstaclesAsync(Deleted(contents), ct);

    public Task<bool> MayRestoreOthersAsync(TrashCanEntry entry, ICurrentUser user, CancellationToken ct) =>
        rules.MayRestoreOthersAsync(entry, user, ct);

    public Task AfterRestoredAsync(TrashCanContents contents, CancellationToken ct) =>
        rules.AfterRestoredAsync(Deleted(contents), ct);

    public Task AfterPurgedAsync(TrashCanEntry entry, object purged, CancellationToken ct) =>
        rules.AfterPurgedAsync(entry, (TRecord)purged, ct);

    /// <summary>
    /// The first document is the record itself, cast to TRecord; every later document is passed on
    /// as deleted along with it.
    /// </summary>
    private static DeletedRecord<TRecord> Deleted(TrashCanContents contents) =>
        new DeletedRecord<TRecord>(contents.Entry, (TRecord)contents.Documents[0].Value!,
            [.. contents.Documents.Skip(1)]);
}

/// <summary>
/// What the store forgets for good: each document's kind is told, with the record itself (<see
/// cref="IRestoreRules{TRecord}.AfterPurgedAsync"/>). A document whose id a living record holds, or
/// that no longer reads as its type, is logged and its kind is not told; a kind that fails is logged
/// and the others are still told.
/// </summary>
internal static class PurgedRecords
{
    public static async Task TellAsync(
        TrashCanRegistration registration, IServiceProvider services, ILogger logger,
        TrashCanEntry entry, IEnumerable<DeletedDocument> purged)
    {
        foreach (var document in purged)
        {
            var kind = registration.KindNamed(document.Record.Kind);
            if (kind?.RulesType is null)
            {
                continue;
            }

            // The taken-id check comes first, so such a document is reported as taken even when it
            // is also unreadable.
            if (document.IdTaken)
            {
                logger.LogWarning(
                    "{Record} is gone from the trash can, but a living record holds its id; its kind was not told, so what it keeps elsewhere stays",
                    document.Record);
            }
            else if (document.Value is null)
            {
                logger.LogWarning(
                    "{Record} is gone from the trash can, but no longer reads as its type ({Reason}); its kind was not told",
                    document.Record, document.Unreadable);
            }
            else
            {
                // Resolving the rules is inside the try too, so a missing registration is logged
                // like a failing kind and the loop goes on.
                try
                {
                    // The RulesType check above backs the null-forgiving. The documents are
                    // already gone, so no token may cut the telling short.
                    await KindRules.For(kind, services)!
                        .AfterPurgedAsync(entry, document.Value, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    logger.LogError(exception,
                        "{Record} is gone from the trash can for good, but its kind's AfterPurgedAsync failed; what it keeps elsewhere is left",
                        document.Record);
                }
            }
        }
    }
}
