/*
 * Wraps a readable stream and feeds every byte actually returned by a read into an incremental
 * SHA-256 and a byte counter. Reads pass straight through, while seeking, setting Position and
 * writing throw. GetHashHex can be called at any point and gives the hash of the bytes read so
 * far, so callers read to the end first.
 */
using System.Security.Cryptography;

namespace BackupManager.Application.Streams;

/// <summary>
/// Поток только для чтения поверх другого: считает SHA-256 прочитанных байтов,
/// так что файл не читается второй раз ради контрольной суммы.
/// </summary>
public sealed class HashingReadStream : Stream
{
    private readonly Stream _inner;
    private readonly bool _leaveOpen;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public HashingReadStream(Stream inner, bool leaveOpen)
    {
        _inner = inner;
        _leaveOpen = leaveOpen;
    }

    /// <summary>
    /// Counts bytes passed to the caller, which can differ from Length when the inner stream was
    /// not at position 0.
    /// </summary>
    public long BytesRead { get; private set; }

    /// <summary>SHA-256 прочитанного, строчными шестнадцатеричными цифрами.</summary>
    public string GetHashHex() => Convert.ToHexStringLower(_hash.GetCurrentHash());

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Length and Position come from the inner stream and throw if it does not support them.
    /// </summary>
    public override long Length => _inner.Length;
    public override long Position
    {
        get => _inner.Position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var read = _inner.Read(buffer);
        // Only the bytes read are hashed, not the whole buffer; a zero-byte read at the end of the
        // stream adds nothing.
        Append(buffer[..read]);
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        Append(buffer.Span[..read]);
        return read;
    }

    private void Append(ReadOnlySpan<byte> data)
    {
        _hash.AppendData(data);
        BytesRead += data.Length;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hash.Dispose();
            if (!_leaveOpen) _inner.Dispose();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        // Disposes the hash and, unless leaveOpen is set, the inner stream; base.DisposeAsync is
        // not called, so Dispose(bool) does not run on this path.
        _hash.Dispose();
        if (!_leaveOpen) await _inner.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
