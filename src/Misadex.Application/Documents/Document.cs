namespace Misadex.Application.Documents;

/// <summary>
/// A document to be rendered: a title, the blocks in order, and a footer.
/// </summary>
public sealed record Document(
    string Title,
    IReadOnlyList<DocumentBlock> Blocks,
    DocumentFooter Footer);

/// <summary>
/// One block of a document: a paragraph, or a list of entries.
/// </summary>
public abstract record DocumentBlock;

/// <summary>
/// Flowing text, as written in <see cref="Text" />.
/// </summary>
public sealed record DocumentParagraph(string Text) : DocumentBlock;

/// <summary>
/// A list of entries.
/// </summary>
public sealed record DocumentEntryList(IReadOnlyList<DocumentEntry> Entries) : DocumentBlock;

/// <summary>
/// One entry in a list: a marker, a heading, and fields beneath it.
/// </summary>
public sealed record DocumentEntry(
    string Marker,
    string Heading,
    IReadOnlyList<DocumentField> Fields);

/// <summary>
/// One field: a label, and its value as lines.
/// </summary>
public sealed record DocumentField(
    string Label,
    IReadOnlyList<string> Lines);
