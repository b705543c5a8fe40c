namespace DropToPhone;

/// <summary>One file of a drop, as the phone sees it (a converted copy where one was made).</summary>
public sealed class DropItem
{
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required string SourcePath { get; init; }
    public long ByteLength { get; init; }

    /// <summary>"photo", "video" or "file" (see DropKinds).</summary>
    public required string Kind { get; init; }

    public bool IsVideo => Kind == "video";

    /// <summary>Photos and videos can go to the iPhone's Photos; everything else goes to Files.</summary>
    public bool CanSaveToPhotos => Kind is "photo" or "video";
}
