/*
 * Lists, dumps and restores databases by handing each call to a SQL Server or PostgreSQL engine,
 * chosen by the source's kind. Every public method first gets the server password through
 * PasswordAsync. That lookup is skipped for Windows sign-in to SQL Server. Otherwise it reads a
 * referenced secret slot and fails when the slot is missing. Both engines are built once in the
 * constructor and reused for every call.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Databases;

/// <summary>
/// <see cref="IDatabaseBackup"/>: вид сервера (<see cref="DatabaseKind"/>) решает, каким движком снимать копию, —
/// SQL Server через <see cref="SqlServerBackup"/> или PostgreSQL через <see cref="PostgreSqlBackup"/>. Пароль сервера
/// лежит ссылочным — в <see cref="DatabaseSource.PasswordSecretId"/>; внутренний слот в него метить нельзя (как и у
/// SSH-пароля задания): иначе пользователь сохранил бы в чужом слоте и потом не смог сменить.
/// </summary>
public sealed class DatabaseBackupService : IDatabaseBackup
{
    /// <summary>
    /// The store is read again on each call, so a password changed in the job takes effect on the
    /// next operation without caching.
    /// </summary>
    private readonly ISecretStore _secrets;
    private readonly SqlServerBackup _sqlServer;
    private readonly PostgreSqlBackup _postgres;

    public DatabaseBackupService(ISecretStore secrets, ILogger<DatabaseBackupService> logger)
    {
        _secrets = secrets;
        // Both engines share the service's logger and live as long as the service, which is
        // registered as a singleton.
        _sqlServer = new SqlServerBackup(logger);
        _postgres = new PostgreSqlBackup(logger);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(DatabaseSource source, CancellationToken cancellationToken)
    {
        // Only listing checks the address, and it does so before the password lookup, so an empty
        // server field is reported ahead of a missing-password error.
        if (string.IsNullOrWhiteSpace(source.Server))
            throw new ConfigurationException("Впишите адрес сервера.",
                $"{nameof(ListDatabasesAsync)}: пустое поле {nameof(DatabaseSource)}.{nameof(DatabaseSource.Server)} (вид {source.Kind}).");

        var password = await PasswordAsync(source, cancellationToken);
        // Any kind other than PostgreSql falls through to SQL Server.
        return source.Kind == DatabaseKind.PostgreSql
            ? await _postgres.ListAsync(source, password, cancellationToken)
            : await _sqlServer.ListAsync(source, password, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(DatabaseSource source, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var password = await PasswordAsync(source, cancellationToken);
        // The dump directory is created before the engine writes into it; an existing directory is
        // left as is.
        Directory.CreateDirectory(workDirectory);
        return source.Kind == DatabaseKind.PostgreSql
            ? await _postgres.DumpAsync(source, password, workDirectory, progress, cancellationToken)
            : await _sqlServer.DumpAsync(source, password, workDirectory, progress, cancellationToken);
    }

    /// <inheritdoc />
    public async Task RestoreAsync(DatabaseSource source, DatabaseDumpMetadata database, string dumpFilePath,
        string targetName, bool replaceExisting, CancellationToken cancellationToken)
    {
        // A kind mismatch is rejected before the password is read, so no secret is fetched for a
        // restore that cannot run.
        if (database.Kind != source.Kind)
            throw new ConfigurationException(
                $"База «{database.Name}» в копии — {Describe(database.Kind)}, а сервер задания — {Describe(source.Kind)}: " +
                $"восстановить её туда нельзя.",
                $"{nameof(DatabaseDumpMetadata)}.{nameof(DatabaseDumpMetadata.Kind)} = {database.Kind}, " +
                $"{nameof(DatabaseSource)}.{nameof(DatabaseSource.Kind)} = {source.Kind}.");
        // A whitespace-only name is rejected; other names are trimmed below, so " Sales " restores
        // as "Sales".
        if (string.IsNullOrWhiteSpace(targetName))
            throw new ConfigurationException("Не указано имя базы, под которым её восстановить.",
                $"Восстановление «{database.Name}»: пустое имя базы назначения.");

        var password = await PasswordAsync(source, cancellationToken);
        if (source.Kind == DatabaseKind.PostgreSql)
            await _postgres.RestoreAsync(source, password, dumpFilePath, targetName.Trim(), replaceExisting, cancellationToken);
        else
            await _sqlServer.RestoreAsync(source, password, dumpFilePath, targetName.Trim(), replaceExisting, cancellationToken);
    }

    /// <summary>
    /// This matches the dispatch above: every non-PostgreSql kind is described as SQL Server.
    /// </summary>
    private static string Describe(DatabaseKind kind) => kind == DatabaseKind.PostgreSql ? "PostgreSQL" : "SQL Server";

    /// <summary>Пароль сервера баз данных из ссылочного слота; <c>null</c>, когда доступ к серверу не спрашивает пароля (Windows).</summary>
    private async Task<string?> PasswordAsync(DatabaseSource source, CancellationToken cancellationToken)
    {
        // Windows sign-in skips the password only for SQL Server; a PostgreSQL source still needs
        // a stored password.
        if (source.Authentication == DatabaseAuthentication.Windows && source.Kind == DatabaseKind.MsSql)
            return null;
        // The slot is checked before the store is read, so an internal slot is never used as a
        // server password.
        SecretIds.EnsureNotInternal(source.PasswordSecretId, "Сервер баз данных " + source.Describe());
        // A missing secret becomes a configuration error that carries a message for the user and
        // the slot id for the log.
        return await _secrets.GetAsync(source.PasswordSecretId, cancellationToken)
               ?? throw new ConfigurationException(
                   "Пароль сервера баз данных " + source.Describe() + " не сохранён: укажите его в задании.",
                   $"Секрет «{source.PasswordSecretId}» отсутствует.");
    }
}
