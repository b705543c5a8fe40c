namespace DropToPhone;

/// <summary>The one published drop: its items and the single file (or zip) served for them.</summary>
public sealed class DropSession
{
    public required string Token { get; init; }
    public required IReadOnlyList<DropItem> Items { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required string SourcePath { get; init; }
    public long ByteLength { get; init; }
    public bool IsVideo { get; init; }
    public bool CanSaveToPhotos { get; init; }

    /// <summary>The kind all items share, or "mixed".</summary>
    public required string Bundle { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Changed under the server's lock.</summary>
    public int RemainingGets { get; set; }

    /// <summary>Bytes streamed so far, changed under the server's lock.</summary>
    public long BytesSent { get; set; }
}
