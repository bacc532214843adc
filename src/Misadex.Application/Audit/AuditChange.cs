using Misadex.Application.Persistence;

namespace Misadex.Application.Audit;

/// <summary>One change, by what happened to the row behind it.</summary>
public sealed record AuditChange(AuditChangeKind Kind, IReadOnlyList<AuditDetail> Details);

/// <summary>Which members of a record are journalled.</summary>
public sealed class AuditChanges<TRecord>
	where TRecord : class
{
	/// <summary>
	/// Listing order is kept here and becomes the order of details, Members and Secrets.
	/// </summary>
	private readonly List<Listed> members = [];
	private readonly List<string> ignored = [];

	/// <summary>The non-secret members, in the order they were listed.</summary>
	public IReadOnlyList<string> Members => [.. from member in members where !member.Secret select member.Name];

	/// <summary>The secret members, in the order they were listed.</summary>
	public IReadOnlyList<string> Secrets => [.. from member in members where member.Secret select member.Name];

	/// <summary>The members listed as not journalled.</summary>
	public IReadOnlyList<string> Ignored => ignored;

	/// <summary>Journals <paramref name="name"/>, reading it off <paramref name="value"/>.</summary>
	public AuditChanges<TRecord> Member<TValue>(string name, Func<TRecord, TValue> value) => Add(name, value, false);

	/// <summary>Journals a credential or key. What is written is that the change happened; the value reads as intentionally absent.</summary>
	public AuditChanges<TRecord> Secret<TValue>(string name, Func<TRecord, TValue> value) => Add(name, value, true);

	/// <summary>Lists a member the journal has no business with, where the reader would otherwise count it among the unlisted.</summary>
	public AuditChanges<TRecord> Ignore(string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		Unlisted(name);

		ignored.Add(name);

		return this;
	}

	/// <summary>The change between two states, ordered as they were listed; on an update, a member both states agree on contributes nothing.</summary>
	/// <remarks>
	/// At least one of <paramref name="before"/> and <paramref name="after"/> is present. An identical pair yields
	/// <see cref="AuditChangeKind.Changed"/> with no details at all.
	/// </remarks>
	public AuditChange Between(TRecord? before, TRecord? after)
	{
		if (before is null && after is null)
		{
			throw new ArgumentException("A change has a record before it, after it, or both.", nameof(before));
		}

		var kind = before is null ? AuditChangeKind.Created : after is null ? AuditChangeKind.Deleted : AuditChangeKind.Changed;
		var details = new List<AuditDetail>();

		foreach (var member in members)
		{
			// The missing side reads as null, so a create compares null against each new value.
			var was = before is null ? null : member.Value(before);
			var now = after is null ? null : member.Value(after);

			// On an update only differing members count. On a create or delete every plain member
			// counts, but a secret counts only when the existing side holds a non-null value, so
			// creating a record whose secret is null writes no detail for it.
			if (kind == AuditChangeKind.Changed
				? !ValueComparison.Same(was, now)
				: !member.Secret || !ValueComparison.Same(kind == AuditChangeKind.Created ? now : was, null))
			{
				// A record that gains or loses its existence gets every plain member and the secrets it actually carries,
				// which is what makes "was a credential added, or taken away" answerable at all.
				details.Add(member.Secret
					? new AuditDetail(member.Name, null, null, true)
					: new AuditDetail(member.Name, AuditValue.FromOrText(was), AuditValue.FromOrText(now)));
			}
		}

		return new AuditChange(kind, details);
	}

	/// <summary>The members of <typeparamref name="TRecord"/> that are neither listed nor ignored — a signal that the record grew and nobody considered it.</summary>
	public IReadOnlyList<string> UnlistedMembers()
	{
		// A listed name that matches no public property or field is not reported; only unlisted
		// record members are.
		var listed = members.Select(member => member.Name).Concat(ignored).ToHashSet(StringComparer.Ordinal);

		return [.. Readable().Select(property => property.Name).Where(name => !listed.Contains(name)).Order(StringComparer.Ordinal)];
	}

	/// <summary>The listed, non-secret members whose values cannot be kept.</summary>
	public IReadOnlyList<string> UnkeepableMembers()
	{
		// Secrets are skipped because Between never writes their values.
		return [.. from member in members where !member.Secret && !AuditValue.CanKeep(member.Returns) select member.Name];
	}

	/// <summary>Every public member of the record, directly declared or inherited; explicit interface implementations are not public and do not appear.</summary>
	/// <remarks>
	/// Reflection promises no order, which is why <see cref="UnlistedMembers"/> sorts its result.
	/// </remarks>
	private static IEnumerable<System.Reflection.MemberInfo> Readable() => typeof(TRecord)
		.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
		.Where(property => property.GetIndexParameters().Length == 0 && property.GetMethod?.IsPublic == true)
		.Cast<System.Reflection.MemberInfo>()
		.Concat(typeof(TRecord).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public));

	private AuditChanges<TRecord> Add<TValue>(string name, Func<TRecord, TValue> value, bool secret)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		ArgumentNullException.ThrowIfNull(value);
		Unlisted(name);

		// The value is read off as an object here, where TValue is still in hand, so every member is read the same way.
		members.Add(new Listed(name, record => value(record)!, secret, typeof(TValue)));

		return this;
	}

	private void Unlisted(string name)
	{
		// Members and ignored names share one set of names, compared ordinally, so "Key" and "key"
		// may both be listed.
		if (members.Exists(member => member.Name == name) || ignored.Contains(name))
		{
			throw new ArgumentException($"{name} is listed twice on {typeof(TRecord).Name}.", nameof(name));
		}
	}

	private sealed record Listed(string Name, Func<TRecord, object?> Value, bool Secret, Type Returns);
}
