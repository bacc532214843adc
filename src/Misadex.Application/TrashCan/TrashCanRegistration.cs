using Misadex.Application.Security;

namespace Misadex.Application.TrashCan;

/// <summary>
/// What a system tells its trash can: the rights that browse and purge it, the
/// code a caller without them is refused with, and each kind of record it
/// keeps.
/// </summary>
/// <remarks>
/// Kinds are named, not re-read off the record's type: the names travel in the
/// stored record, so they are the one stable thing about a system's kinds.
/// </remarks>
public sealed class TrashCanRegistration
{
    /// <summary>
    /// Names are compared exactly, so kinds whose names differ only in case are separate kinds.
    /// </summary>
    private readonly Dictionary<string, TrashCanKind> kinds = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the exact record type: a subclass does not find its base class's kind through
    /// KindOf.
    /// </summary>
    private readonly Dictionary<Type, TrashCanKind> byType = [];

    /// <summary>
    /// The right to list or read any entry in the trash can.
    /// </summary>
    public Permission BrowseAll { get; private set; } = null!;

    /// <summary>
    /// The right to a final delete straight out of the trash can.
    /// </summary>
    public Permission Purge { get; private set; } = null!;

    /// <summary>
    /// The code 403 carries when a request is not allowed at all
    /// (<see cref="Results.ResultError.Unauthorized(string, string, IReadOnlyDictionary{string,object}?)"/>).
    /// </summary>
    public string NotPermittedCode { get; private set; } = null!;

    /// <summary>
    /// Every registered kind, by name.
    /// </summary>
    public IReadOnlyDictionary<string, TrashCanKind> Kinds => kinds;

    /// <summary>
    /// The kind registered for this record type.
    /// </summary>
    public TrashCanKind? KindOf(Type recordType) => byType.GetValueOrDefault(recordType);

    /// <summary>
    /// The kind of this name, if there is one.
    /// </summary>
    public TrashCanKind? KindNamed(string name) => kinds.GetValueOrDefault(name);

    /// <summary>
    /// Names the rights, and the code a caller without them is refused with.
    /// Required, once, of every trash can.
    /// </summary>
    public TrashCanRegistration Rights(
        Permission browseAll,
        Permission purge,
        string notPermittedCode)
    {
        ArgumentNullException.ThrowIfNull(browseAll);
        ArgumentNullException.ThrowIfNull(purge);
        ArgumentException.ThrowIfNullOrWhiteSpace(notPermittedCode);

        BrowseAll = browseAll;
        Purge = purge;
        NotPermittedCode = notPermittedCode;
        return this;
    }

    /// <summary>
    /// Registers a kind of record the trash can keeps.
    /// </summary>
    public TrashCanRegistration Kind<TRecord>(
        string name,
        Action<TrashCanKindBuilder<TRecord>>? describe = null)
        where TRecord : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Both duplicates are checked before anything is added, so a refused registration leaves
        // the trash can as it was.
        if (kinds.ContainsKey(name))
        {
            throw new InvalidOperationException($"The trash can already has a kind named '{name}'.");
        }
        if (byType.ContainsKey(typeof(TRecord)))
        {
            throw new InvalidOperationException(
                $"The trash can already has a kind for {typeof(TRecord).Name}.");
        }

        var kind = new TrashCanKind(name, typeof(TRecord));
        // The kind is described before it is added. If describe throws, neither map holds it, so
        // the two maps always hold the same kinds.
        describe?.Invoke(new TrashCanKindBuilder<TRecord>(kind));

        kinds.Add(name, kind);
        byType.Add(typeof(TRecord), kind);
        return this;
    }

    /// <summary>
    /// Fails the registration before anything is built: this trash can cannot
    /// run, and naming what it needs says how to go about fixing it.
    /// </summary>
    internal void Check()
    {
        // The rights are null until Rights is called; this check keeps that null from being
        // reached at run time.
        if (BrowseAll is null || Purge is null || NotPermittedCode is null)
        {
            throw new InvalidOperationException(
                "The trash can needs its rights: call Rights(browseAll, purge, " +
                "notPermittedCode) in AddMisadexTrashCan.");
        }

        // A kind that is not kept may not name a horizon; the first such kind found is the one
        // named in the error.
        var unkept = kinds.Values.FirstOrDefault(
            kind => kind.Keeping is TrashCanKeeping.NotKept && kind.Retention is not null);
        if (unkept is not null)
        {
            throw new InvalidOperationException(
                $"The trash can's kind '{unkept.Name}' is not kept, so it has no horizon: " +
                "leave out KeptFor and KeptIndefinitely.");
        }

        // Checked last, so a trash can with neither rights nor kinds is first told about its
        // rights.
        if (kinds.Count == 0)
        {
            throw new InvalidOperationException(
                "The trash can has no kinds: register each kind of record it keeps.");
        }
    }
}
