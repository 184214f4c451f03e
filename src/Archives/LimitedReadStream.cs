namespace TELTATRO.FilesContext.DataAccess.Archives;

/// <summary>
///     A forward-only read of an upload that counts what passes and refuses the read that takes it past
///     the size limit, so a stream of unknown length is held to the policy while it is sent. The upload's
///     own stream stays open: it is the caller's.
/// </summary>
internal sealed class LimitedReadStream(Stream content, long? maxBytes) : Stream
{
    public long BytesRead { get; private set; }

    /// <summary>Set by the read that passed the limit, so the caller can tell a refusal from a failed transfer.</summary>
    public bool LimitExceeded { get; private set; }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => BytesRead;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Counted(content.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Counted(await content.ReadAsync(buffer, cancellationToken));

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>BytesRead includes the read that passed the limit, so the refusal names a size over it.</summary>
    private int Counted(int read)
    {
        BytesRead += read;
        if (maxBytes is { } max && BytesRead > max)
        {
            LimitExceeded = true;
            throw new IOException($"The content is larger than the {max} bytes allowed.");
        }
        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
