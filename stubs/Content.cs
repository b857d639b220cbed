// Stand-in for the maker's Galralin framework (not served by any registry): a file that a service
// returns; the web part sends it as a download.
using System.IO;

namespace Ixtetor.Galralin.Content;

public interface IRemoteStreamContent
{
    Stream Stream { get; }

    string? FileName { get; }

    string ContentType { get; }
}

public record RemoteStreamContent(Stream Stream, string? FileName, string ContentType) : IRemoteStreamContent;
