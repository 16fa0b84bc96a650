/*
 * Returns the last lineCount lines of a text file without reading all of it. FindStartAsync scans
 * backward in 64 KiB blocks, never further than the final 8 MiB, counting '\n' bytes to find the
 * offset where those lines begin. ReadLastLinesAsync then reads from that offset to the end,
 * decodes it as UTF-8 and splits it into lines. The shared access flags let other processes keep
 * writing to or delete the file meanwhile.
 */
using Microsoft.Win32.SafeHandles;

namespace BackupManager.Infrastructure.FileSystem;

public static class TextFileTail
{
    private const int BlockSize = 64 * 1024;
    private const int MaxBytes = 8 * 1024 * 1024;

    public static async Task<IReadOnlyList<string>> ReadLastLinesAsync(
        string path,
        int lineCount,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lineCount);
        SafeFileHandle handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        try
        {
            long length = RandomAccess.GetLength(handle);
            long start = await FindStartAsync(handle, length, lineCount, cancellationToken);
            byte[] bytes = new byte[length - start];
            int read = await ReadAsync(handle, bytes, start, cancellationToken);
            string text = System.Text.Encoding.UTF8.GetString(bytes, 0, read);

            // Only a read from offset 0 can begin with the file's byte order mark, so stripping is
            // limited to that case.
            if (start == 0 && text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text[1..];
            }

            var lines = new List<string>();
            using var reader = new StringReader(text);
            while (reader.ReadLine() is { } line)
            {
                lines.Add(line);
            }

            // StringReader also breaks lines at a lone carriage return, so the text can hold more
            // lines than were counted; only the last lineCount are kept.
            return lines.Count <= lineCount ? lines : lines.GetRange(lines.Count - lineCount, lineCount);
        }
        finally
        {
            handle.Dispose();
        }
    }

    private static async Task<long> FindStartAsync(
        SafeFileHandle handle,
        long length,
        int lineCount,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[BlockSize];
        long limit = Math.Max(0, length - MaxBytes);
        long position = length;
        int newlines = 0;
        long earliestNewline = -1;

        while (position > limit)
        {
            int block = (int)Math.Min(BlockSize, position - limit);
            position -= block;
            int read = await ReadAsync(handle, buffer.AsMemory(0, block), position, cancellationToken);
            for (int i = read - 1; i >= 0; i--)
            {
                // A newline at the very last byte ends the final line rather than starting one.
                // For "a\nb\n" with lineCount 1, offset 3 is skipped and the newline at offset 1
                // returns start 2, giving "b".
                if (buffer[i] != '\n' || position + i == length - 1)
                {
                    continue;
                }

                newlines++;
                if (newlines == lineCount)
                {
                    return position + i + 1;
                }

                earliestNewline = position + i;
            }
        }

        if (limit == 0)
        {
            return 0;
        }

        // Stopping at the 8 MiB limit may leave a partial first line, so the read starts after the
        // earliest newline seen, or at the limit itself if none was found.
        return earliestNewline >= 0 ? earliestNewline + 1 : limit;
    }

    private static async Task<int> ReadAsync(
        SafeFileHandle handle,
        Memory<byte> buffer,
        long offset,
        CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await RandomAccess.ReadAsync(
                handle,
                buffer[total..],
                offset + total,
                cancellationToken);
            // Zero bytes means end of file, for example if the file shrank after its length was
            // taken, so the count returned can be short.
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
