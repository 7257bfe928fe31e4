using HeyRed.Mime;

namespace Jaw.Bots;

/// <summary>The media type a file's name says it holds.</summary>
static class MimeTypes
{
    /// <summary>By the name's extension (Apache's mime.types); application/octet-stream for one it doesn't know.</summary>
    public static string Of(string fileName) => MimeTypesMap.GetMimeType(fileName);
}
