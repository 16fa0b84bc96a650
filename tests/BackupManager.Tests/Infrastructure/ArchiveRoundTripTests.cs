/*
 * Round-trip tests for the archive layer. FileSystemScanner walks a source into ScannedFile
 * entries, ZipArchiveWriter or EncryptedZipArchiveWriter writes them together with BackupMetadata,
 * and ZipArchiveReader verifies the result, opens it and reads entries back. The theory runs once
 * without a password and once with one. It checks entry names under the ArchiveRoot prefix, with
 * backup.json last. The other tests cover a wrong or missing password, a file whose recorded size
 * is out of date, and a symbolic-link loop. Each instance works in its own temporary folder, which
 * Dispose removes.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Archive;
using BackupManager.Infrastructure.FileSystem;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Infrastructure;

/// <summary>Архив копии: обход папки, запись, проверка и чтение обратно — без пароля и под паролем.</summary>
public sealed class ArchiveRoundTripTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance, deleted with everything in it on Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bm-archive-").FullName;
    /// <summary>
    /// A single reader serves every verify and open call in a test.
    /// </summary>
    private readonly ZipArchiveReader _reader = new(NullLogger<ZipArchiveReader>.Instance);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData(null)]
    [InlineData("пароль-архива")]
    public async Task Archive_is_written_verified_and_read_back(string? password)
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "первый файл");
        // The 70,000 bytes follow i*7 wrapped to a byte, giving binary content that can be
        // compared exactly after the round trip.
        await File.WriteAllBytesAsync(Path.Combine(source, "sub", "b.bin"), Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray());
        var archive = Path.Combine(_root, "out", "copy.zip");
        // A null password selects the plain writer, and any other value selects the encrypted
        // writer with that password.
        IArchiveWriter writer = password is null
            ? new ZipArchiveWriter(NullLogger<ZipArchiveWriter>.Instance)
            : new EncryptedZipArchiveWriter(password, NullLogger.Instance);
        // The scan result is handed to CreateAsync as an async sequence. ArchiveRoot Docs prefixes
        // every archive path, for example Docs/sub/b.bin.
        var files = new FileSystemScanner(NullLogger<FileSystemScanner>.Instance)
            .ScanAsync([new BackupSource { Path = source, ArchiveRoot = "Docs" }], new FilterRules(), new List<ScanIssue>(), CancellationToken.None);

        var created = await writer.CreateAsync(archive, files, new BackupMetadata { JobName = "Документы", Encrypted = password is not null },
            ArchiveCompressionLevel.Optimal, null, CancellationToken.None);

        // The expected total of 70,021 bytes is the binary file's 70,000 plus 21 for the text
        // file. That text is 10 two-byte Cyrillic letters plus one space in UTF-8 without a BOM,
        // which is 21 bytes.
        Assert.Equal((2, 70_000L + 21), (created.FileCount, created.TotalBytes));
        // Full verification uses the same password the archive was written with, which is null for
        // the plain case.
        var verified = await _reader.VerifyAsync(archive, ArchiveVerificationLevel.Full, password, null, CancellationToken.None);
        Assert.True(verified.Success, verified.FailureReason);
        await using var handle = await _reader.OpenAsync(archive, password, CancellationToken.None);
        var names = handle.Entries.Select(e => e.Name).ToList();
        // The names are sorted ordinally for the set check. The next line uses the unsorted order
        // to require that backup.json comes last.
        Assert.Equal(["Docs/a.txt", "Docs/sub/b.bin", "backup.json"], names.Order(StringComparer.Ordinal));
        Assert.Equal("backup.json", names[^1]);
        using (var text = new StreamReader(handle.OpenEntry("Docs/a.txt")))
            Assert.Equal("первый файл", await text.ReadToEndAsync());
        var copy = new MemoryStream();
        await using (var bin = handle.OpenEntry("Docs/sub/b.bin"))
            await bin.CopyToAsync(copy);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(source, "sub", "b.bin")), copy.ToArray());
        // The job name is read from the archive's own metadata, while the file count comes from
        // the metadata CreateAsync returned.
        Assert.Equal(("Документы", 2L), ((await handle.ReadMetadataAsync(CancellationToken.None))!.JobName, created.Metadata.FileCount));
    }

    [Fact]
    public async Task Encrypted_archive_refuses_a_wrong_or_missing_password()
    {
        var file = Path.Combine(_root, "a.txt");
        await File.WriteAllTextAsync(file, "секрет");
        var archive = Path.Combine(_root, "secret.zip");
        // SizeBytes 12 matches the file, since the six Cyrillic letters take 2 bytes each in
        // UTF-8.
        await new EncryptedZipArchiveWriter("верный", NullLogger.Instance).CreateAsync(archive,
            new[] { new ScannedFile { FullPath = file, ArchivePath = "a.txt", SizeBytes = 12, LastWriteTimeUtc = DateTimeOffset.UtcNow } }.ToAsyncEnumerable(),
            new BackupMetadata(), ArchiveCompressionLevel.Optimal, null, CancellationToken.None);

        // Full verification with the wrong password must fail.
        Assert.False((await _reader.VerifyAsync(archive, ArchiveVerificationLevel.Full, "неверный", null, CancellationToken.None)).Success);
        // Structure-only verification without a password reports that the archive is encrypted.
        Assert.Contains("зашифрован", (await _reader.VerifyAsync(archive, ArchiveVerificationLevel.StructureOnly, null, CancellationToken.None)).FailureReason);
        // Opening with a wrong password succeeds; the error appears only when an entry is opened,
        // carrying the user message checked here.
        await using var handle = await _reader.OpenAsync(archive, "неверный", CancellationToken.None);
        Assert.Equal("Неверный пароль архива.", Assert.Throws<ArchiveException>(() => handle.OpenEntry("a.txt")).UserMessage);
    }

    [Fact]
    public async Task A_file_whose_size_changed_since_the_scan_is_archived_as_read()
    {
        // The text written is longer than the SizeBytes of 5 recorded below, like a file that grew
        // after the scan.
        var file = Path.Combine(_root, "growing.log");
        await File.WriteAllTextAsync(file, "строка, дописанная после обхода");
        var archive = Path.Combine(_root, "growing.zip");
        await new EncryptedZipArchiveWriter("пароль", NullLogger.Instance).CreateAsync(archive,
            new[] { new ScannedFile { FullPath = file, ArchivePath = "growing.log", SizeBytes = 5, LastWriteTimeUtc = DateTimeOffset.UtcNow } }.ToAsyncEnumerable(),
            new BackupMetadata(), ArchiveCompressionLevel.Optimal, null, CancellationToken.None);

        // The entry holds the whole file as it was read, not just the 5 bytes the scan recorded.
        await using var handle = await _reader.OpenAsync(archive, "пароль", CancellationToken.None);
        using var text = new StreamReader(handle.OpenEntry("growing.log"));
        Assert.Equal("строка, дописанная после обхода", await text.ReadToEndAsync());
    }

    [Fact]
    public async Task A_followed_link_to_its_own_ancestor_is_not_walked_again()
    {
        // Creates loop/sub and keeps loop as the source root.
        var source = Directory.CreateDirectory(Path.Combine(_root, "loop", "sub")).Parent!.FullName;
        await File.WriteAllTextAsync(Path.Combine(source, "sub", "f.txt"), "файл");
        // The link sub/back points to the source root, so following links leads back to the root.
        Directory.CreateSymbolicLink(Path.Combine(source, "sub", "back"), source);

        // Take(50) bounds the enumeration, so a scanner that kept walking the loop would stop
        // there instead of running forever.
        var files = await new FileSystemScanner(NullLogger<FileSystemScanner>.Instance)
            .ScanAsync([new BackupSource { Path = source, ArchiveRoot = "L" }], new FilterRules { FollowSymlinks = true }, new List<ScanIssue>(), CancellationToken.None)
            .Take(50).ToListAsync();

        // Only one entry is expected, which means the root was not walked a second time through
        // the link.
        Assert.Equal(["L/sub/f.txt"], files.Select(f => f.ArchivePath));
    }
}
