namespace Jaw.Client.UI.Links;
/// <summary>置ける先。</summary>
public enum EmbedKind { YouTube = 0, Vimeo = 1, Spotify = 2 }
