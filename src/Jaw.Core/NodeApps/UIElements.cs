/*
 * Defines immutable screen element records for lists, tables, progress bars, images, links and
 * text boxes, with input elements sharing an Id through an abstract base.
 */
using System.Collections.Generic;

namespace Jaw.Core.NodeApps;

public sealed record ListElement(IReadOnlyList<string> Items) : ScreenElement;
public sealed record TableElement(IReadOnlyList<IReadOnlyList<string>> Rows, bool HeaderRow) :
  ScreenElement;
public sealed record ProgressElement(int Percent, string Label) : ScreenElement;
public sealed record ImageElement(byte[] Data, string Alt) : ScreenElement
{
  /// <summary>
  /// Any data that ScreenImage.IsPng rejects is labelled JPEG, whatever its real format.
  /// </summary>
  public string MimeType => ScreenImage.IsPng(Data) ? "image/png" : "image/jpeg";
}
public sealed record LinkElement(string Text, string Url) : ScreenElement;

public abstract record InputElement(string Id) : ScreenElement;

/// <summary>
/// Its Id is passed to InputElement, so both records expose the same value.
/// </summary>
public sealed record TextBoxElement(
  string Id,
  string Label,
  string Value,
  string Placeholder,
  bool Multiline,
  bool Password,
  int MaxLength
) : InputElement(Id);
