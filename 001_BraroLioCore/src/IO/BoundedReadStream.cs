using BraroLio.Core.Import;

namespace BraroLio.Core.IO;

/// <summary>
/// 只读包一层：最多读出 <c>limit</c> 个字节，再多就报错（压缩包条目实际解压出来比声明的大时用）。
/// <see cref="BytesRead"/> 是到目前为止真正读出的字节数。
/// </summary>
public sealed class BoundedReadStream : Stream
{
    private readonly Stream _inner;
    private readonly long _limit;
    private readonly bool _leaveOpen;
    private readonly string _message;

    public BoundedReadStream(Stream inner, long limit, bool leaveOpen, string message)
    {
        _inner = inner;
        _limit = limit;
        _leaveOpen = leaveOpen;
        _message = message;
    }

    public long BytesRead { get; private set; }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => BytesRead;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.Length == 0)
        {
            return 0;
        }

        // One byte past the limit is asked for, so a stream that ends exactly at the limit is
        // still fine and one that goes on is caught.
        var allowed = (int)Math.Min(buffer.Length, _limit - BytesRead + 1);
        var read = _inner.Read(buffer[..allowed]);
        BytesRead += read;
        if (BytesRead > _limit)
        {
            throw new ImportCheckException(_message);
        }

        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen)
        {
            _inner.Dispose();
        }

        base.Dispose(disposing);
    }
}
