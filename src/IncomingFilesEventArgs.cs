namespace DropToPhone;

/// <summary>Files the phone sent to this PC, already saved.</summary>
public sealed class IncomingFilesEventArgs : EventArgs
{
    public required IReadOnlyList<string> Paths { get; init; }
    public required string DisplayName { get; init; }
    public required string Folder { get; init; }
    public long Bytes { get; init; }
}
