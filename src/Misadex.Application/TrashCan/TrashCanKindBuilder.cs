using System;

namespace Misadex.Application.TrashCan;

///<summary>Describes a kind being added to the trash can, with the defaults a class gets for free.</summary>
///<typeparam name="TRecord">The class the kind names.</typeparam>
public sealed class TrashCanKindBuilder<TRecord>
    where TRecord : class
{
    internal TrashCanKindBuilder(TrashCanKind kind)
    {
        Kind = kind;
    }

    internal TrashCanKind Kind { get; }

    ///<summary>Files the class's deleted ones elsewhere than under the class's name.</summary>
    public TrashCanKindBuilder<TRecord> StoredIn(string location)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        Kind.StoredIn = location;
        return this;
    }

    ///<summary>Keeps the class's deleted ones but never restores them; restoring answers the given failure code.</summary>
    public TrashCanKindBuilder<TRecord> KeptNotRestorable(string reasonCode)
    {
        // A code is required, so a kind kept this way always answers its own code.
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonCode);
        Kind.Keeping = TrashCanKeeping.KeptNotRestorable;
        Kind.NotRestorableCode = reasonCode;
        return this;
    }

    ///<summary>Marks the class's deleted ones as not kept. The default is to restore them.</summary>
    public TrashCanKindBuilder<TRecord> NotKept()
    {
        Kind.Keeping = TrashCanKeeping.NotKept;
        // The code is cleared so that an earlier KeptNotRestorable leaves no trace; the last
        // keeping call wins.
        Kind.NotRestorableCode = null;
        return this;
    }

    ///<summary>Keeps the class's deleted ones for a period.</summary>
    ///<param name="age">How long.</param>
    public TrashCanKindBuilder<TRecord> KeptFor(TimeSpan age)
    {
        // KeptFor and KeptIndefinitely overwrite one another, and the last call wins.
        Kind.Retention = TrashCanRetentionPolicy.KeepFor(age);
        return this;
    }

    ///<summary>Keeps the class's deleted ones with no end.</summary>
    public TrashCanKindBuilder<TRecord> KeptIndefinitely()
    {
        Kind.Retention = TrashCanRetentionPolicy.KeepIndefinitely;
        return this;
    }

    ///<summary>Lets someone other than the one who deleted an entry restore it — by `ICurrentUser.HasPermission` of
    ///that permission, or by the class's own rules.</summary>
    public TrashCanKindBuilder<TRecord> OthersBy(Misadex.Application.Security.Permission permission)
    {
        // Once set, the permission can be replaced but never cleared.
        ArgumentNullException.ThrowIfNull(permission);
        Kind.OthersPermission = permission;
        return this;
    }

    ///<summary>Names the class's restore rules, asked whether someone else's entry may be restored and what
    ///stands in the way of a restore.</summary>
    public TrashCanKindBuilder<TRecord> Rules<TRules>()
        where TRules : class, IRestoreRules<TRecord>
    {
        // Only the type is kept here. KindRules.For builds it out of the services each time a
        // judgement needs it.
        Kind.RulesType = typeof(TRules);
        return this;
    }

    ///<summary>Masks fields a browser shows hidden until the user asks to see them — by member name or dotted path,
    ///e.g. `password` or `api.bearer`; inside a collection the index is left out, `tags.secret`.</summary>
    public TrashCanKindBuilder<TRecord> Secret(params string[] members)
    {
        foreach (var member in members)
        {
            // A blank name throws partway through, and the names before it stay added.
            ArgumentException.ThrowIfNullOrWhiteSpace(member);
            // Write the name without indexes, since the judge strips them from field paths before
            // it compares. `tags[1].secret` would never match.
            Kind.secrets.Add(member);
        }
        return this;
    }

    ///<summary>Names fields a restore leaves off — by member name or dotted path.</summary>
    public TrashCanKindBuilder<TRecord> Dropping(params string[] fields)
    {
        foreach (var field in fields)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(field);
            Kind.dropped.Add(field);
        }
        return this;
    }
}
