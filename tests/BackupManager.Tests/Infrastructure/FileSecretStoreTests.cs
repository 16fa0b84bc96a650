/*
 * Checks FileSecretStore through its files on a temporary data root. One instance writes a secret,
 * and a fresh instance reads it back. An unknown id reads as null. A file with one altered byte is
 * refused with ConfigurationException. After deletion the id reads as null.
 */
using System.Text;
using BackupManager.Core.Errors;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Infrastructure;

/// <summary>Пароли хранилищ в файлах: зашифрованы, читаются новым экземпляром, удаляются.</summary>
public sealed class FileSecretStoreTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _root = Directory.CreateTempSubdirectory("bm-secrets-").FullName;
    private readonly AppPaths _paths;

    public FileSecretStoreTests() => _paths = new AppPaths(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A new store for each call, so every read after SetAsync goes through the file on disk and
    /// not through anything one instance holds in memory.
    /// </summary>
    private FileSecretStore Store() => new(_paths, NullLogger<FileSecretStore>.Instance);

    [Fact]
    public async Task Secret_is_kept_encrypted_read_back_and_deleted()
    {
        await Store().SetAsync("storage.ftp", "пароль-хранилища", None);

        var file = Directory.GetFiles(_paths.SecretsDirectory, "*.secret").Single();
        var bytes = await File.ReadAllBytesAsync(file);
        Assert.DoesNotContain("пароль-хранилища", Encoding.UTF8.GetString(bytes));
        // The secret id must not appear anywhere in the file path either.
        Assert.DoesNotContain("storage.ftp", file);
        var store = Store();
        Assert.Equal("пароль-хранилища", await store.GetAsync("storage.ftp", None));
        Assert.True(await store.ExistsAsync("storage.ftp", None));
        Assert.Null(await store.GetAsync("storage.other", None));

        // XOR with 0xFF inverts all eight bits of the last byte; the store must notice the change
        // and throw instead of returning altered text.
        bytes[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(file, bytes);
        await Assert.ThrowsAsync<ConfigurationException>(() => store.GetAsync("storage.ftp", None));

        await store.DeleteAsync("storage.ftp", None);
        Assert.Null(await store.GetAsync("storage.ftp", None));
    }
}
