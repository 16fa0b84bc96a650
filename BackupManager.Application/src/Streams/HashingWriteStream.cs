/*
 * Wraps a writable stream and, after each inner write returns, hashes the buffer with SHA-256 and
 * counts it, so a write that throws is not counted. Reading and seeking throw, and Flush is
 * forwarded. GetHashHex reports the hash of everything written so far without resetting it.
 */
using System.Security.Cryptography;

namespace BackupManager.Application.Streams;

/// <summary>
/// Поток только для записи поверх другого: считает SHA-256 и число записанных байтов,
/// так что скачанный файл проверяется без повторного чтения.
/// </summary>
public sealed class HashingWriteStream : Stream
{
    private readonly Stream _inner;
    private readonly bool _leaveOpen;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public HashingWriteStream(Stream inner, bool leaveOpen)
    {
        _inner = inner;
        _leaveOpen = leaveOpen;
    }

    public long BytesWritten { get; private set; }

    /// <summary>SHA-256 записанного, строчными шестнадцатеричными цифрами.</summary>
    public string GetHashHex() => Convert.ToHexStringLower(_hash.GetCurrentHash());

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    /// <summary>
    /// Length and Position both report BytesWritten rather than the inner stream's values, so they
    /// work on non-seekable targets.
    /// </summary>
    public override long Length => BytesWritten;
    public override long Position
    {
        get => BytesWritten;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        _inner.Write(buffer);
        // Hashing after the inner write keeps the hash and count matched to the bytes the inner
        // stream accepted; writes of 3 and 5 bytes give BytesWritten 8 and the hash of those 8
        // bytes in order.
        Append(buffer);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        Append(buffer.Span);
    }

    private void Append(ReadOnlySpan<byte> data)
    {
        _hash.AppendData(data);
        BytesWritten += data.Length;
    }

    /// <summary>
    /// Flush goes to the inner stream so buffered data reaches it; the hash needs no flush.
    /// </summary>
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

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
        // Same disposal as Dispose(true), but base.DisposeAsync is not called, so Dispose(bool)
        // does not run on this path.
        _hash.Dispose();
        if (!_leaveOpen) await _inner.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
