using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Misadex.Application.Results;

namespace Misadex.Application.TrashCan;

///<summary>
///Judges trashed things for the browser: who may look, who may restore which entry, and what
///standing an entry has to be restored. Built once out of the registration and the services.
///</summary>
internal sealed class TrashCanJudge
{
    private readonly TrashCanRegistration _registration;
    private readonly Misadex.Application.Security.ICurrentUser _user;
    private readonly IServiceProvider _services;

    public TrashCanJudge(TrashCanRegistration registration, Misadex.Application.Security.ICurrentUser currentUser,
        IServiceProvider services)
    {
        _registration = registration;
        _user = currentUser;
        _services = services;
    }

    ///<summary>
    ///True when the entry may be seen in the listing: the holder may list everyone's, or the
    ///entry is one the holder may restore.
    ///</summary>
    public async Task<bool> MaySeeAsync(TrashCanEntry entry, CancellationToken ct)
    {
        // BrowseAll is tested first, so the restore tests and the kind's rules run only for a
        // holder without it.
        return _user.HasPermission(_registration.BrowseAll) || await MayRestoreAsync(entry, ct);
    }

    ///<summary>True when the entry may be restored — by the user who deleted it, or two tests
    ///more: the `OthersPermission` the kind names, and the approval the kind's own rules give
    ///someone else's entry.</summary>
    public async Task<bool> MayRestoreAsync(TrashCanEntry entry, CancellationToken ct)
    {
        // The same identity that deleted it may undelete it.
        if (entry.DeletedBy.EffectiveIdentity == _user.EffectiveIdentity)
        {
            return true;
        }

        // Someone else's entry is restored only when its kind is known, and then by the
        // permission the kind names or at the discretion of its own rules.
        var kind = _registration.KindNamed(entry.Record.Kind);
        // For an unregistered kind, only the identity that deleted the entry may restore it.
        if (kind is null)
        {
            return false;
        }
        // The permission is tested before the rules, so a holder of it never has the rules built.
        if (kind.OthersPermission is { } others && _user.HasPermission(others))
        {
            return true;
        }
        var rules = KindRules.For(kind, _services);
        // When the kind names no rules, nobody else restores without the permission.
        return rules is not null && await rules.MayRestoreOthersAsync(entry, _user, ct);
    }

    ///<summary>True when the entry's kind is registered and kept restorable.</summary>
    public bool Restorable(TrashCanEntry entry) =>
        _registration.KindNamed(entry.Record.Kind)?.Keeping == TrashCanKeeping.Restorable;

    ///<summary>
    ///Standing the entry has to be restored — an empty list means restorable. When the kind is
    ///not registered or not restorable, or the contents do not start with the entry's record, that
    ///is the one failure returned. The kind's rules are asked only when no document stands in the way.
    ///</summary>
    public async Task<IReadOnlyList<ResultError>> ObstaclesAsync(TrashCanContents contents, CancellationToken ct)
    {
        var kind = _registration.KindNamed(contents.Entry.Record.Kind);
        if (kind is null)
        {
            return [TrashCanFailures.KindNotRegisteredError(contents.Entry.Record.Kind)];
        }
        if (kind.Keeping != TrashCanKeeping.Restorable)
        {
            return [TrashCanFailures.NotRestorableError(kind)];
        }

        // The store answers the entry's own record first; when it does not, nothing else is judged.
        if (contents.Documents.Count == 0 || contents.Documents[0].Record != contents.Entry.Record)
        {
            // Count is tested first so that indexing [0] never throws. Empty contents count as
            // unreadable.
            return [TrashCanFailures.UnreadableError(contents.Entry.Record, "the store did not answer the record first")];
        }

        var obstacles = new List<ResultError>();
        foreach (var document in contents.Documents)
        {
            // Each document is looked up by its own kind, which need not be the entry's kind.
            var each = _registration.KindNamed(document.Record.Kind);
            if (each is null)
            {
                obstacles.Add(TrashCanFailures.KindNotRegisteredError(document.Record.Kind));
                continue;
            }

            // Documents of a kind that is not restorable are skipped whole, so neither an
            // unreadable value nor a taken id stops the restore.
            if (each.Keeping != TrashCanKeeping.Restorable)
            {
                continue;
            }

            if (document.Unreadable is { } why)
            {
                obstacles.Add(TrashCanFailures.UnreadableError(document.Record, why));
            }
            else if (document.Value is null || !each.RecordType.IsInstanceOfType(document.Value))
            {
                // A value of another type, or no value given with no reason, also counts as
                // unreadable.
                obstacles.Add(TrashCanFailures.UnreadableError(document.Record,
                    "the store did not answer it as a " + each.RecordType.Name));
            }

            // This is tested even when the document was unreadable, so one document may give two
            // failures.
            if (document.IdTaken)
            {
                obstacles.Add(TrashCanFailures.IdTakenError(document.Record));
            }
        }

        // Every document failure is returned together, and the rules are asked only when there are
        // none.
        if (obstacles.Count > 0)
        {
            return obstacles;
        }

        // These are the rules of the entry's kind, not of each document's kind.
        var rules = KindRules.For(kind, _services);
        return rules is null ? [] : await rules.FindObstaclesAsync(contents, ct);
    }

    ///<summary>The contents as the browser may show them: each document without its value, and
    ///every secret field hidden.</summary>
    public TrashCanContents AsSeen(TrashCanContents contents)
    {
        var documents = contents.Documents.Select(Masked).ToArray();
        return contents with { Documents = documents };
    }

    /// <summary>
    /// The value is always nulled, even for an unregistered kind. Such a kind has no secrets, so
    /// its fields show as they are.
    /// </summary>
    private DeletedDocument Masked(DeletedDocument document)
    {
        var secrets = _registration.KindNamed(document.Record.Kind)?.SecretMembers;
        var fields = document.Fields.Select(field => secrets is not null && IsSecret(field.Name, secrets)
            ? field with { Value = null, Hidden = true }
            : field).ToArray();
        return document with { Value = null, Fields = fields };
    }

    ///<summary>True when a field is a secret or inside one — `password`, `tags[1].secret`.</summary>
    private static bool IsSecret(string field, IReadOnlySet<string> secrets)
    {
        var path = WithoutIndexes(field);
        // The "." suffix lets secret `api` hide `api.bearer` but not `apikey`. Matching is
        // ordinal, so case counts.
        return secrets.Contains(path) || secrets.Any(secret => path.StartsWith(secret + ".", StringComparison.Ordinal));
    }

    ///<summary>`tags[1].secret` into `tags.secret` — the kind names members, not their indexes.</summary>
    private static string WithoutIndexes(string path)
    {
        // Everything from `[` to `]` is dropped: `a[1][2].b` becomes `a.b`. An unclosed `[` drops
        // the rest of the path, and a lone `]` is just left out.
        var result = new System.Text.StringBuilder(path.Length);
        var inIndex = false;
        foreach (var ch in path)
        {
            if (ch == '[')
            {
                inIndex = true;
                continue;
            }
            if (ch == ']')
            {
                inIndex = false;
                continue;
            }
            if (!inIndex)
            {
                result.Append(ch);
            }
        }
        return result.ToString();
    }
}
