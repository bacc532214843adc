using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// The requirements of setting people's preferences — who may set another's.
    /// </summary>
    /// <param name="MayChangeOthers">The permission setting another person's preferences.</param>
    /// <param name="NotPermittedCode">The code reported when the caller is not permitted.</param>
    public sealed record PreferencesRegistration(Permission MayChangeOthers, string NotPermittedCode);
}
