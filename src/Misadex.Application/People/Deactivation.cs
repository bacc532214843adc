/*
 * Holds one deactivation: the person, a name, who deactivated them and when, plus optionally that
 * actor's name. As a record it compares by value, and its init setters allow copies through
 * with-expressions.
 */
namespace Misadex.Application.People;

using System;
using Misadex.Application.Security;

// An application's record of a person's deactivation.
public sealed record Deactivation
{
    public Deactivation(
        UserIdentity Person,
        string Name,
        UserIdentity DeactivatedBy,
        DateTimeOffset DeactivatedAt,
        string? DeactivatedByName = null)
    {
        this.Person = Person;
        this.Name = Name;
        this.DeactivatedBy = DeactivatedBy;
        this.DeactivatedAt = DeactivatedAt;
        this.DeactivatedByName = DeactivatedByName;
    }

    public UserIdentity Person { get; init; }

    public string Name { get; init; }

    public UserIdentity DeactivatedBy { get; init; }

    public DateTimeOffset DeactivatedAt { get; init; }

    public string? DeactivatedByName { get; init; }
}
