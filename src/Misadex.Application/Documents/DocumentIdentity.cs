namespace Misadex.Application.Documents;
/// <summary>
/// Who a produced document is from: the organization, its product and,
/// where there is one, the product's mark.
/// </summary>
public sealed record DocumentIdentity(
   string OrganizationName,
   string ProductName,
   string? ProductMark = null);
