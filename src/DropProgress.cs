namespace DropToPhone;

/// <summary>A snapshot of preparing, sending or receiving progress; replaced, never changed.</summary>
public sealed class DropProgress
{
    public static readonly DropProgress Idle = new() { Phase = "idle", Label = "" };

    /// <summary>"idle", "transcode", "zip", "ready", "sending" or "receiving".</summary>
    public required string Phase { get; init; }
    public double Fraction { get; init; }
    public required string Label { get; init; }
    public long BytesSent { get; init; }
    public long BytesTotal { get; init; }
    public string? FileName { get; init; }

    /// <summary>The camelCase object that /current returns as "progress".</summary>
    public object ToJson() => new
    {
        phase = Phase,
        fraction = Fraction,
        label = Label,
        bytesSent = BytesSent,
        bytesTotal = BytesTotal,
        fileName = FileName
    };
}
