using Misadex.Application.Audit;
using Misadex.Application.Results;
using Misadex.Application.Security;

namespace Misadex.Application.TrashCan.ListTrashCan;

/// <summary>The input of <see cref="ListTrashCan"/>: the filter.</summary>
/// <param name="Kind">Lists only the entries of this kind; <see langword="null"/> for every kind.</param>
/// <param name="BelongsTo">Lists only the entries standing with this record; <see langword="null"/> for all.</param>
public sealed record ListTrashCanInput(string? Kind = null, TrashCanReference? BelongsTo = null);

/// <summary>
/// One entry in the trash can, with what may be done about it: whether it may be restored at all, and
/// the reason when it may not.
/// </summary>
/// <param name="Entry">The entry itself, what was deleted, over whose name and when.</param>
/// <param name="Restorable">Whether its kind is <see cref="TrashCanKeeping.Restorable"/>.</param>
/// <param name="NotRestorableCode">The code its kind gives for a refusal to restore; <see langword="null"/>
/// when the kind is not registered or gives none.</param>
public sealed record TrashCanListing(TrashCanEntry Entry, bool Restorable, string? NotRestorableCode);

/// <summary>A use-case: lists what is in the trash can.</summary>
/// <remarks>
/// Each entry is judged again on the way out, under the current user, and only those the user may see
/// are listed.
/// </remarks>
[AuditedRead("Discloses what was deleted, by whom and when")]
public sealed class ListTrashCan(TrashCanRegistration registration,
    ICurrentUser currentUser,
    ITrashCanStore store,
    IAuditTrail auditTrail,
    IServiceProvider services)
{
    private const string Operation = nameof(ListTrashCan);

    public async Task<Result<IReadOnlyList<TrashCanListing>>> ExecuteAsync(ListTrashCanInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // An unregistered kind fails validation instead of listing nothing, and no audit is
        // written for it.
        if (input.Kind is not null && registration.KindNamed(input.Kind) is null)
        {
            return Result<IReadOnlyList<TrashCanListing>>.Failure(ResultError.Validation(
                "TrashCan.KindNotRegistered",
                "The trash can has no kind '" + input.Kind + "' registered.",
                "Kind",
                new Dictionary<string, object?> { ["kind"] = input.Kind }));
        }

        // One judge serves every entry in the listing.
        var judge = new TrashCanJudge(registration, currentUser, services);
        var candidates = await store.ListAsync(new TrashCanQuery(input.Kind, input.BelongsTo), cancellationToken);
        var seen = new List<TrashCanListing>();
        foreach (var entry in candidates)
        {
            // An entry the user may not see is dropped from the list, and no refusal is audited
            // for it.
            if (await judge.MaySeeAsync(entry, cancellationToken))
            {
                // The kind is looked up per entry because the filter may be null; an entry whose
                // kind is not registered lists as not restorable, with no code.
                var kind = registration.KindNamed(entry.Record.Kind);
                seen.Add(new TrashCanListing(entry,
                    kind?.Keeping is TrashCanKeeping.Restorable,
                    kind?.NotRestorableCode));
            }
        }

        // Audited once for the whole set, after the listing, and also when nothing was seen.
        await auditTrail.PerformedAsync(Operation, AuditSubject.OfSet("TrashCan"), cancellationToken);
        return Result<IReadOnlyList<TrashCanListing>>.Success(seen);
    }
}
