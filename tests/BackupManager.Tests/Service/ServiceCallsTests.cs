/*
 * One long scenario against the shared service host, made mostly through the pipe client and
 * partly through a ServiceSession built in-process. It takes jobs and their secrets through save,
 * copy, export with passwords, delete and import. It then takes the administrator password through
 * first reset, settings save, sign-in, throttling, change and recovery, and ends with the
 * free-edition licence answers. Later steps depend on earlier ones, such as the recovery code
 * returned by the first reset.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using StreamJsonRpc;

namespace BackupManager.Tests.Service;

/// <summary>The service calls for jobs, settings, secrets, the administrator and the licence, over the pipe.</summary>
[Collection(ServiceCollection.Name)]
public sealed class ServiceCallsTests(ServiceFixture service)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private BackupManagerServiceClient Client => service.Client;

    /// <summary>
    /// Storage is a NetworkShare whose Host is the given folder path. Each job gets its own
    /// password secret id, so jobs made in different tests never share a secret.
    /// </summary>
    internal static BackupJob FilesJob(string name, string source, string storage) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        Kind = JobKind.Files,
        Sources = [new BackupSource { Path = source }],
        Storage = new StorageTarget
        {
            Kind = StorageKind.NetworkShare, Host = storage, RemoteRootPath = "/",
            PasswordSecretId = $"ftp.password.{Guid.NewGuid():N}",
        },
        Schedule = new ScheduleDefinition { Kind = ScheduleKind.Manual },
    };

    [Fact]
    public async Task Jobs_settings_administrator_and_licence_work_through_the_pipe()
    {
        var status = await Client.GetStatusAsync(None);
        Assert.False(string.IsNullOrEmpty(status.Version));

        // Jobs: save two, list, copy, export with passwords, delete, import back.
        var first = FilesJob("Документы", service.Root, Path.Combine(service.Root, "store"));
        var second = FilesJob("Почта", service.Root, Path.Combine(service.Root, "store"));
        await Client.SaveJobAsync(first, None);
        await Client.SaveJobAsync(second, None);
        await Client.SetSecretAsync(first.Storage.PasswordSecretId, "pw-1", None);
        var listed = await Client.GetJobsAsync(None);
        Assert.Equal(["Документы", "Почта"], listed.Select(j => j.Name).Order());
        // Each listed job exposes its single Storage as a one-item Storages list.
        Assert.All(listed, j => Assert.Single(j.Storages!));

        var copy = await Client.PrepareJobCopyAsync(first.Id, None);
        Assert.NotEqual(first.Id, copy.Id);
        Assert.NotEqual(first.Name, copy.Name);
        // A copy gets its own id, name and secret id, but the secret's value is copied under the
        // new id, and the copy itself is not saved.
        Assert.NotEqual(first.Storage.PasswordSecretId, copy.Storage.PasswordSecretId);
        Assert.Equal("pw-1", await service.Get<ISecretStore>().GetAsync(copy.Storage.PasswordSecretId, None));
        Assert.Null(await Client.GetJobAsync(copy.Id, None));

        var exported = await Client.ExportJobsAsync([first.Id], includePasswords: true, None);
        Assert.Contains("pw-1", exported);
        await Client.DeleteJobAsync(first.Id, None);
        // Both the job and its password are removed, so the import below has to bring the password
        // back from the export text.
        await service.Get<ISecretStore>().DeleteAsync(first.Storage.PasswordSecretId, None);
        var plan = await Client.PreviewJobImportAsync(exported, None);
        Assert.True(Assert.Single(plan).HasPassword);
        Assert.Equal(1, await Client.ImportJobsAsync(exported, None));
        Assert.NotNull(await Client.GetJobAsync(first.Id, None));
        Assert.Equal("pw-1", await service.Get<ISecretStore>().GetAsync(first.Storage.PasswordSecretId, None));
        // The service refuses this secret id from a client; the error reaches the client as
        // RemoteInvocationException.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => Client.SetSecretAsync("reporting.machine.key", "x", None));

        // Administrator: the OS administrator (root here) sets the first password.
        var reset = await Client.ResetAdminPasswordAsync(new PasswordResetRequest { Login = "admin", NewPassword = "first-pass-1" }, None);
        Assert.True(reset.Succeeded, reset.Message);
        Assert.False(string.IsNullOrEmpty(reset.RecoveryCode));

        // Settings saved from the window keep the stored administrator data (the window only has the redacted copy).
        var settings = await Client.GetSettingsAsync(None);
        // The client's settings carry a different PasswordHash from the stored one. Saving them
        // must still keep the stored hash, which the password check afterwards shows.
        Assert.NotEqual(service.Get<ISettingsRepository>().GetAsync(None).Result.Administration.PasswordHash, settings.Administration.PasswordHash);
        await Client.SaveSettingsAsync(settings with { Logging = settings.Logging with { RetainedDays = 7 } }, None);
        Assert.Equal(7, (await Client.GetSettingsAsync(None)).Logging.RetainedDays);
        Assert.True(await Client.VerifyAdminPasswordAsync("admin", "first-pass-1", None));

        // A window without OS rights: refused until it signs in; a wrong password is throttled.
        var throttle = service.Get<AdminPasswordThrottle>();
        // An in-process session whose OS-rights check returns false, built on the host's service
        // and throttle.
        var user = new ServiceSession(service.Get<IBackupManagerService>(), new AdminSession(() => false, TimeProvider.System),
            throttle, NullLogger<ServiceSession>.Instance);
        var refused = await Assert.ThrowsAsync<LocalRpcException>(() => user.SaveJobAsync(second, None));
        // Called directly rather than over the pipe, so the refusal arrives as a LocalRpcException
        // and its error code can be checked.
        Assert.Equal(-32010, refused.ErrorCode);
        Assert.False(await user.VerifyAdminPasswordAsync("admin", "wrong-pass", None));
        // The throttle comes from the host; the expected count of one assumes no earlier failure
        // was recorded on it.
        Assert.Equal(1, throttle.Failures);
        Assert.True(await user.VerifyAdminPasswordAsync("admin", "first-pass-1", None));
        Assert.True(await user.ChangeAdminPasswordAsync("admin", "first-pass-1", "second-pass-2", None));
        Assert.False(await Client.VerifyAdminPasswordAsync("admin", "first-pass-1", None));

        // Recovery code resets the password; a maker's reset key cannot be checked here.
        var byKey = await user.ResetAdminPasswordAsync(new PasswordResetRequest { Login = "admin", NewPassword = "third-pass-3", ResetKey = "RP1.abc" }, None);
        Assert.False(byKey.Succeeded);
        var byCode = await user.ResetAdminPasswordAsync(new PasswordResetRequest { Login = "admin", NewPassword = "third-pass-3", RecoveryCode = reset.RecoveryCode }, None);
        Assert.True(byCode.Succeeded, byCode.Message);
        Assert.True(await Client.VerifyAdminPasswordAsync("admin", "third-pass-3", None));

        // Licence: the free edition; no key is accepted; the licence service refuses.
        var license = await Client.GetLicenseAsync(None);
        Assert.True(license.IsFreeEdition);
        Assert.False((await Client.SetLicenseKeyAsync("AAAA-BBBB-CCCC", None)).Accepted);
        Assert.False((await Client.CheckLicenseOnlineAsync(includeTrial: false, None)).Accepted);
        // Listing databases is refused in the free edition, and the error code is checked below.
        var fullVersion = await Assert.ThrowsAsync<RemoteInvocationException>(() => Client.ListDatabasesAsync(
            new DatabaseSource { Kind = DatabaseKind.PostgreSql, Server = "127.0.0.1" }, None));
        Assert.Equal(-32011, fullVersion.ErrorCode);
    }
}
