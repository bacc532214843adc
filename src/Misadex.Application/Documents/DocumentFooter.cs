namespace Misadex.Application.Documents;
/// <summary>
/// One line repeated on every page of a printed document: the publisher's
/// own typed words, and the format of the page number.
/// </summary>
public sealed record DocumentFooter(
   string Text,
   string PageNumberFormat);
