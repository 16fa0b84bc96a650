/*
 * Tests each storage kind through a provider built by the factory, run against the servers whose
 * addresses and accounts come from TestServers. Each test instance gets its own temporary root.
 * That root holds the file secret store's data folder and, for the network-share case, the share
 * folder itself, and Dispose removes it. TargetAsync first writes the kind's password into the
 * secret store under one fixed id. It then returns a target that names that id, so the provider
 * looks up the password through the store and never reads it from the target. The round-trip
 * theory walks one file through every provider operation. The closed-port theory checks how a
 * connection test fails when nothing is listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.Security;
using BackupManager.Infrastructure.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests.Storage;

/// <summary>Каждый вид хранилища через провайдер фабрики, как его зовёт движок копий, на серверах tests/servers.</summary>
public sealed class StorageProviderTests : IDisposable
{
    /// <summary>
    /// One id serves all kinds, which works because each test instance has its own secret store
    /// under its own root.
    /// </summary>
    private const string SecretId = "storage.test.password";
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// A fresh GUID per instance keeps secrets and share folders from different tests apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bm-storage-" + Guid.NewGuid().ToString("N"));
    private readonly FileSecretStore _secrets;
    private readonly StorageProviderFactory _factory;

    public StorageProviderTests()
    {
        _secrets = new FileSecretStore(new AppPaths(Path.Combine(_root, "data")), NullLogger<FileSecretStore>.Instance);
        _factory = new StorageProviderFactory(_secrets, new WindowsNetworkShareConnector(NullLogger<WindowsNetworkShareConnector>.Instance),
            NullLoggerFactory.Instance);
    }

    /// <summary>
    /// The delete is recursive because the root holds the secret store data and, for the share
    /// case, the uploaded folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData(StorageKind.NetworkShare)]
    [InlineData(StorageKind.Ftp)]
    [InlineData(StorageKind.FtpsExplicit)]
    [InlineData(StorageKind.Ftps)]
    [InlineData(StorageKind.Sftp)]
    [InlineData(StorageKind.WebDav)]
    [InlineData(StorageKind.S3)]
    public async Task Provider_tests_creates_uploads_lists_downloads_renames_and_deletes(StorageKind kind)
    {
        var target = await TargetAsync(kind);
        await using var provider = await _factory.CreateAsync(target, None);
        // Eight hex characters of a new GUID give each run its own job folder under the root, e.g.
        // /backups/job-1a2b3c4d, so runs never find each other's files.
        var folder = RemotePath.Combine(target.RemoteRootPath, "job-" + Guid.NewGuid().ToString("N")[..8]);

        var test = await provider.TestConnectionAsync(target.RemoteRootPath, None);
        // On failure the message joins each step's name and details, which shows the step that
        // broke.
        Assert.True(test.Success, test.Summary + " | " + string.Join(" | ", test.Steps.Select(s => $"{s.Name}: {s.Details}")));

        await provider.EnsureDirectoryAsync(folder, None);

        var data = RandomNumberGenerator.GetBytes(300_000);
        var final = RemotePath.Combine(folder, "copy.zip");
        // The data goes up under the in-progress name built from copy.zip and only gets its final
        // name through RenameAsync further down.
        var uploading = RemotePath.Combine(folder, ArchiveNaming.BuildUploadingFileName("copy.zip"));
        using (var source = new MemoryStream(data))
            await provider.UploadAsync(source, uploading, data.Length, null, None);
        // Assert.Single demands that the fresh folder holds exactly the one uploaded file.
        var listed = Assert.Single(await provider.ListFilesAsync(folder, None));
        Assert.Equal((uploading, data.Length), (listed.FullPath, listed.SizeBytes));
        // The directory listing of the root must return the folder's full path in the same form
        // that RemotePath.Combine built it.
        Assert.Contains(folder, await provider.ListDirectoriesAsync(target.RemoteRootPath, None));

        using (var back = new MemoryStream())
        {
            await provider.DownloadAsync(uploading, back, null, None);
            Assert.Equal(data, back.ToArray());
        }

        await provider.RenameAsync(uploading, final, None);
        // The null-conditional turns a missing file into a failed Equal rather than an exception,
        // and the next line relies on a missing path giving null.
        Assert.Equal(data.Length, (await provider.GetFileInfoAsync(final, None))?.SizeBytes);
        Assert.Null(await provider.GetFileInfoAsync(uploading, None));

        await provider.DeleteFileAsync(final, None);
        Assert.Empty(await provider.ListFilesAsync(folder, None));
    }

    [Theory]
    [InlineData(StorageKind.Ftp)]
    [InlineData(StorageKind.Sftp)]
    [InlineData(StorageKind.WebDav)]
    public async Task Closed_port_fails_the_test_at_its_first_step(StorageKind kind)
    {
        // Binding to port 0 lets the system pick a free port, and stopping the listener leaves
        // that port with nothing listening, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var target = new StorageTarget
        {
            Kind = kind, Host = kind == StorageKind.WebDav ? $"http://127.0.0.1:{port}/dav/" : "127.0.0.1", Port = port,
            Username = "nobody", ConnectTimeout = TimeSpan.FromSeconds(5)
        };
        // Creating the provider has to succeed without reaching the server, since the test expects
        // the failure to come from TestConnectionAsync.
        await using var provider = await _factory.CreateAsync(target, None);

        var test = await provider.TestConnectionAsync("/", None);

        Assert.False(test.Success);
        Assert.Equal(ErrorCategory.Network, test.ErrorCategory);
        // Exactly one step, and a failed one, shows the test stopped at connecting and never went
        // on to later steps.
        Assert.False(Assert.Single(test.Steps).Success);
        Assert.NotEmpty(test.Summary);
    }

    private async Task<StorageTarget> TargetAsync(StorageKind kind)
    {
        string Env(string name) => TestServers.Get(name);
        // NetworkShare gets null here, so nothing goes into the store and its target is left with
        // an empty secret id.
        var password = kind switch
        {
            StorageKind.Ftp or StorageKind.Ftps or StorageKind.FtpsExplicit => Env("BM_FTP_PASSWORD"),
            StorageKind.Sftp => Env("BM_SFTP_PASSWORD"),
            StorageKind.WebDav => Env("BM_WEBDAV_PASSWORD"),
            StorageKind.S3 => Env("BM_S3_SECRET_KEY"),
            _ => null
        };
        if (password is not null)
            await _secrets.SetAsync(SecretId, password, None);
        // Отпечаток сертификата FTPS закрепляется, как окно сохраняет его после опроса сервера.
        var pin = CertificateThumbprint.Compute(X509CertificateLoader.LoadCertificateFromFile(Env("BM_FTPS_CERT")));
        // The base target carries the FTP account and shared timeouts, and each case below changes
        // it through a with-copy.
        var target = new StorageTarget
        {
            Kind = kind, Host = "127.0.0.1", Username = Env("BM_FTP_USER"), PasswordSecretId = password is null ? string.Empty : SecretId,
            RemoteRootPath = "/backups", ConnectTimeout = TimeSpan.FromSeconds(10), DataTimeout = TimeSpan.FromSeconds(30)
        };
        switch (kind)
        {
            case StorageKind.NetworkShare:
                // The share is a local folder under the test root, and the username is cleared for
                // it.
                var share = Directory.CreateDirectory(Path.Combine(_root, "share")).FullName;
                return target with { Host = share, Username = string.Empty };
            case StorageKind.Ftp:
                return target with { Port = TestServers.Port("BM_FTP_PORT") };
            case StorageKind.FtpsExplicit:
                return target with { Port = TestServers.Port("BM_FTPS_PORT"), TlsCertificateThumbprint = pin };
            case StorageKind.Ftps:
                return target with { Port = TestServers.Port("BM_FTPS_IMPLICIT_PORT"), TlsCertificateThumbprint = pin };
            case StorageKind.Sftp:
                // The SFTP root is the server's root plus /backups, e.g. /data becomes
                // /data/backups.
                target = target with
                {
                    Port = TestServers.Port("BM_SFTP_PORT"), Username = Env("BM_SFTP_USER"), RemoteRootPath = Env("BM_SFTP_ROOT") + "/backups"
                };
                // Ключ сервера разрешается, как в окне: опрос, затем «Доверять серверу».
                var key = await SftpStorageProvider.ProbeHostKeyAsync(target, password!, NullLogger.Instance, None);
                return target with { SshHostKeyFingerprint = key.Thumbprint };
            case StorageKind.WebDav:
                return target with { Host = Env("BM_WEBDAV_URL"), Username = Env("BM_WEBDAV_USER") };
            // Of the kinds the theories pass, only S3 reaches this default.
            default:
                return target with
                {
                    Host = Env("BM_S3_URL"), Username = Env("BM_S3_ACCESS_KEY"), S3Bucket = Env("BM_S3_BUCKET"), S3Region = Env("BM_S3_REGION")
                };
        }
    }
}
