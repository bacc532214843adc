/*
 * Pairs the permission needed to deactivate someone with the error code reported when a caller
 * lacks it.
 */
namespace Misadex.Application.People;

using Misadex.Application.Security;

public sealed record DeactivationRegistration
{
    public DeactivationRegistration(
        Permission MayDeactivate,
        string NotPermittedCode)
    {
        this.MayDeactivate = MayDeactivate;
        this.NotPermittedCode = NotPermittedCode;
    }

    public Permission MayDeactivate { get; init; }

    public string NotPermittedCode { get; init; }
}
