namespace Melrizo.Services;

/// <summary>
/// One picture the artwork chooser offers. The preview is a small copy to show in the grid; the
/// image is what gets saved when the person picks it, so both are kept apart.
/// </summary>
public sealed record ArtCandidate(string Id, string Source, string Title, string PreviewUrl, string ImageUrl);
