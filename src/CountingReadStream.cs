namespace DropToPhone;

/// <summary>
/// A read-only file stream that reports each positive byte count to a callback, so transfer
/// progress can be shown. A read of zero bytes, meaning end of file, is never reported.
/// </summary>
internal sealed class CountingReadStream : FileStream
{
    private readonly Action<int> _onRead;

    /// <summary>
    /// Other processes may still write to or delete the file while it is being sent. The stream
    /// opens for asynchronous, sequential access with a 64 KB buffer.
    /// </summary>
    public CountingReadStream(string path, Action<int> onRead)
        : base(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous)
    {
        _onRead = onRead;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = base.Read(buffer, offset, count);
        if (n > 0)
            _onRead(n);
        return n;
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // A stream derived from FileStream sends its Span and Memory reads to these array
        // overloads, so each read is counted here and never twice.
        var n = await base.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
        if (n > 0)
            _onRead(n);
        return n;
    }
}
