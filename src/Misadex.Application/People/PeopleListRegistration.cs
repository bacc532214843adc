using Misadex.Application.Security;

namespace Misadex.Application.People
{
    /// <summary>
    /// The requirements of listing known people — who may read the list.
    /// </summary>
    /// <param name="MayList">The permission reading the list.</param>
    /// <param name="NotPermittedCode">The code reported when the caller is not permitted.</param>
    public sealed record PeopleListRegistration(Permission MayList, string NotPermittedCode);
}
