using Misadex.Application.Security;

namespace Misadex.Application.Audit;

/// <summary>The "who" on a <see cref="AuditRecord"/> — a person who could sign in, or a named process behind no one.</summary>
public sealed record AuditActor
{
	private AuditActor(UserIdentity? actingIdentity, UserIdentity? effectiveIdentity, string? actingName, string? effectiveName, string? systemCaller)
	{
		ActingIdentity = actingIdentity;
		EffectiveIdentity = effectiveIdentity;
		ActingName = actingName;
		EffectiveName = effectiveName;
		SystemCaller = systemCaller;
	}

	/// <summary>A change made by acting as <paramref name="effective"/>, having first proved who <paramref name="acting"/> is.</summary>
	public static AuditActor Person(UserIdentity acting, UserIdentity effective, string? actingName = null, string? effectiveName = null)
	{
		ArgumentNullException.ThrowIfNull(acting);
		ArgumentNullException.ThrowIfNull(effective);

		// Nothing requires acting and effective to differ, and SystemCaller always stays null for
		// a person.
		return new AuditActor(acting, effective, NameOrNone(actingName), NameOrNone(effectiveName), null);
	}

	/// <summary>A change carried out by the named process, with no one there to attribute it to.</summary>
	public static AuditActor System(string caller)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(caller);

		// Only SystemCaller is set, so a system actor carries no identity or name; a blank caller
		// has already thrown.
		return new AuditActor(null, null, null, null, caller);
	}

	public UserIdentity? ActingIdentity { get; }

	public UserIdentity? EffectiveIdentity { get; }

	/// <summary>The acting identity's name at the moment of the change, so the row reads correctly after the person is renamed.</summary>
	public string? ActingName { get; }

	/// <summary>The effective identity's name at the moment of the change.</summary>
	public string? EffectiveName { get; }

	/// <summary>Set — and the identities null — when no one carried the change out.</summary>
	public string? SystemCaller { get; }

	/// <summary>
	/// Blank or whitespace-only names become null, so a row never holds an empty name; any other
	/// name is kept as given, untrimmed.
	/// </summary>
	private static string? NameOrNone(string? name) => string.IsNullOrWhiteSpace(name) ? null : name;
}
