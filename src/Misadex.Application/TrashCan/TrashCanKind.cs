using System;
using System.Collections.Generic;

namespace Misadex.Application.TrashCan;

///<summary>What one class is to the trash can: where its deleted ones are filed, how they are kept, and what restoring
///them takes.</summary>
public sealed class TrashCanKind
{
    /// <summary>
    /// Names are compared ordinally, so `Password` is not `password`. A name added twice is kept
    /// once.
    /// </summary>
    internal readonly HashSet<string> secrets = new(StringComparer.Ordinal);
    /// <summary>
    /// These are filled only through the builder. Outside this assembly they are seen as read-only
    /// sets.
    /// </summary>
    internal readonly HashSet<string> dropped = new(StringComparer.Ordinal);

    internal TrashCanKind(string name, Type recordType)
    {
        Name = name;
        RecordType = recordType;
        // Type.Name is the short name without its namespace. Two classes with the same name file
        // in one place unless StoredIn names another.
        StoredIn = recordType.Name;
    }

    ///<summary>The kind's name on entries and references.</summary>
    public string Name { get; }

    ///<summary>The domain class the kind names.</summary>
    public Type RecordType { get; }

    ///<summary>Where its deleted ones are filed; the class's name unless the kind names another place.</summary>
    public string StoredIn { get; internal set; }

    ///<summary>How it is kept. The default is <see cref="TrashCanKeeping.Restorable"/>; saying
    ///<see cref="TrashCanKeeping.KeptNotRestorable"/> makes it one that is never restored.</summary>
    public TrashCanKeeping Keeping { get; internal set; }

    ///<summary>The failure code restoring it answers when it is never restored.</summary>
    public string? NotRestorableCode { get; internal set; }

    ///<summary>The permission that lets the holder restore what another identity deleted; null leaves that to the
    ///kind's rules.</summary>
    public Misadex.Application.Security.Permission? OthersPermission { get; internal set; }

    ///<summary>The type of the kind's restore rules; null when it names none.</summary>
    public Type? RulesType { get; internal set; }

    ///<summary>The fields a browser masks until the user asks to see them, by member.</summary>
    public IReadOnlySet<string> SecretMembers => secrets;

    ///<summary>The fields a restore leaves off, by member or dotted path.</summary>
    public IReadOnlySet<string> DroppedFields => dropped;

    ///<summary>How long it is kept.</summary>
    public TrashCanRetentionPolicy Retention { get; internal set; }
}
