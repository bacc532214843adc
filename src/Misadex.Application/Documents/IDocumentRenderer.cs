namespace Misadex.Application.Documents;

/// <summary>Produces a document's bytes.</summary>
public interface IDocumentRenderer
{
    /// <summary>The file's media type, so whatever hands it to a person can name it: <c>application/pdf</c>,
    /// and so on.</summary>
    string MediaType { get; }

    /// <summary>The file name's extension, without the dot, so the name a file is handed out under
    /// can be right.</summary>
    string FileNameExtension { get; }

    /// <summary>Renders the document: its pages, in order, with everything on them.</summary>
    Task<byte[]> RenderAsync(Document document, CancellationToken cancellationToken = default);
}
