using System.Data;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace BackupManager.Databases;

/// <summary>
/// Копии баз SQL Server: <c>BACKUP DATABASE … TO DISK</c> в файл <c>.bak</c> и <c>RESTORE DATABASE</c> из него. Файл пишет
/// и читает сам сервер, поэтому для сервера на другом компьютере он идёт через общую папку
/// <see cref="DatabaseSource.DumpDirectory"/>, которую видят обе машины.
/// </summary>
internal sealed class SqlServerBackup
{
    private readonly ILogger _logger;

    public SqlServerBackup(ILogger logger) => _logger = logger;

    public async Task<IReadOnlyList<DatabaseInfo>> ListAsync(DatabaseSource source, string? password, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await OpenAsync(source, password, cancellationToken);
            // database_id 1–4: master, tempdb, model, msdb. Sizes are counted in 8 KB pages.
            await using var command = new SqlCommand(
                "SELECT d.name, ISNULL(SUM(CAST(f.size AS bigint)), 0) * 8192, CAST(CASE WHEN d.database_id <= 4 THEN 1 ELSE 0 END AS bit) " +
                "FROM sys.databases d LEFT JOIN sys.master_files f ON f.database_id = d.database_id " +
                "GROUP BY d.name, d.database_id ORDER BY d.name", connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var databases = new List<DatabaseInfo>();
            while (await reader.ReadAsync(cancellationToken))
                databases.Add(new DatabaseInfo { Name = reader.GetString(0), SizeBytes = reader.GetInt64(1), IsSystem = reader.GetBoolean(2) });
            return databases;
        }
        catch (SqlException ex)
        {
            throw Failure(source, "список баз", ex);
        }
    }

    public async Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(DatabaseSource source, string? password, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // An empty choice means every user database of the server, including ones added later.
        var names = source.Databases.Count > 0
            ? source.Databases
            : (await ListAsync(source, password, cancellationToken)).Where(static d => !d.IsSystem).Select(static d => d.Name).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dumped = new List<DatabaseDumpMetadata>();
        try
        {
            await using var connection = await OpenAsync(source, password, cancellationToken);
            foreach (var name in names)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(name);
                var file = DumpFileNames.For(name, ".bak", used);
                var local = Path.GetFullPath(Path.Combine(workDirectory, file));
                var serverPath = ServerPath(source, file) ?? local;

                // COPY_ONLY leaves the server's own backup chain (the base of its differential copies) as it was.
                await using (var backup = new SqlCommand("BACKUP DATABASE @name TO DISK = @path WITH COPY_ONLY, INIT", connection) { CommandTimeout = 0 })
                {
                    backup.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = name;
                    backup.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = serverPath;
                    await backup.ExecuteNonQueryAsync(cancellationToken);
                }

                if (serverPath != local) File.Move(serverPath, local, overwrite: true);
                _logger.LogInformation("{Server}: база «{Database}» выгружена в {File} ({Size} байт)",
                    source.Describe(), name, file, new FileInfo(local).Length);
                dumped.Add(new DatabaseDumpMetadata { Name = name, Kind = source.Kind, ArchivePath = "databases/" + file });
            }
        }
        catch (SqlException ex)
        {
            throw Failure(source, "выгрузка баз", ex);
        }

        return dumped;
    }

    /// <summary>
    /// Возвращает базу под именем <paramref name="targetName"/>; её файлы ложатся в папки сервера по умолчанию под
    /// именем базы, так что копия может встать рядом с исходной базой.
    /// </summary>
    public async Task RestoreAsync(DatabaseSource source, string? password, string dumpFilePath, string targetName,
        bool replaceExisting, CancellationToken cancellationToken)
    {
        var serverPath = ServerPath(source, Path.GetFileName(dumpFilePath));
        var copied = false;
        try
        {
            await using var connection = await OpenAsync(source, password, cancellationToken);
            bool exists;
            await using (var check = new SqlCommand("SELECT CAST(CASE WHEN DB_ID(@name) IS NULL THEN 0 ELSE 1 END AS bit)", connection))
            {
                check.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = targetName;
                exists = (bool)(await check.ExecuteScalarAsync(cancellationToken))!;
            }

            if (exists && !replaceExisting)
                throw new ConfigurationException(
                    $"База «{targetName}» уже есть на сервере {source.Describe()}: выберите другое имя или восстановление поверх неё.",
                    $"DB_ID(«{targetName}») не пуст, замена не разрешена.");

            if (serverPath is not null) File.Copy(dumpFilePath, serverPath, overwrite: true);
            copied = serverPath is not null;
            var path = serverPath ?? Path.GetFullPath(dumpFilePath);

            var restore = new SqlCommand { Connection = connection, CommandTimeout = 0 };
            await using (restore)
            {
                var sql = "RESTORE DATABASE @name FROM DISK = @path WITH RECOVERY" + (replaceExisting ? ", REPLACE" : string.Empty);
                restore.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = targetName;
                restore.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = path;
                var index = 0;
                foreach (var (logical, physical) in await PlaceFilesAsync(connection, path, targetName, cancellationToken))
                {
                    sql += $", MOVE @logical{index} TO @physical{index}";
                    restore.Parameters.Add($"@logical{index}", SqlDbType.NVarChar, 128).Value = logical;
                    restore.Parameters.Add($"@physical{index}", SqlDbType.NVarChar, 4000).Value = physical;
                    index++;
                }

                restore.CommandText = sql;
                // Users still connected would block the replacement; they are cut off first.
                if (exists)
                    await ExecuteAsync(connection, $"ALTER DATABASE {QuoteName(targetName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE", cancellationToken);
                try
                {
                    await restore.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (SqlException) when (exists)
                {
                    await ExecuteAsync(connection, $"ALTER DATABASE {QuoteName(targetName)} SET MULTI_USER", CancellationToken.None);
                    throw;
                }
            }

            _logger.LogInformation("{Server}: база «{Database}» восстановлена из {File}", source.Describe(), targetName, dumpFilePath);
        }
        catch (SqlException ex)
        {
            throw Failure(source, "восстановление базы «" + targetName + "»", ex);
        }
        finally
        {
            if (copied) File.Delete(serverPath!);
        }
    }

    /// <summary>Файлы базы из копии (<c>RESTORE FILELISTONLY</c>) с новыми путями в папках сервера по умолчанию.</summary>
    private static async Task<List<(string Logical, string Physical)>> PlaceFilesAsync(SqlConnection connection, string path,
        string targetName, CancellationToken cancellationToken)
    {
        string? dataPath, logPath;
        await using (var folders = new SqlCommand(
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))",
            connection))
        await using (var reader = await folders.ExecuteReaderAsync(cancellationToken))
        {
            await reader.ReadAsync(cancellationToken);
            dataPath = reader.IsDBNull(0) ? null : reader.GetString(0);
            logPath = reader.IsDBNull(1) ? dataPath : reader.GetString(1);
        }

        var files = new List<(string, string)>();
        // Servers older than 2012 do not tell their folders; the files then go where the copy says.
        if (dataPath is null) return files;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var list = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @path", connection) { CommandTimeout = 0 };
        list.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = path;
        await using var rows = await list.ExecuteReaderAsync(cancellationToken);
        while (await rows.ReadAsync(cancellationToken))
        {
            var physical = rows.GetString(rows.GetOrdinal("PhysicalName"));
            var folder = rows.GetString(rows.GetOrdinal("Type")) == "L" ? logPath! : dataPath;
            files.Add((rows.GetString(rows.GetOrdinal("LogicalName")),
                folder + DumpFileNames.For(targetName, Path.GetExtension(physical.Replace('\\', '/')), used)));
        }

        return files;
    }

    /// <summary>Путь файла в общей папке для сервера на другом компьютере; <c>null</c>, когда сервер пишет сам в рабочую папку.</summary>
    private static string? ServerPath(DatabaseSource source, string file) =>
        string.IsNullOrWhiteSpace(source.DumpDirectory) ? null : Path.Combine(source.DumpDirectory, $"{Guid.NewGuid():N}-{file}");

    private static async Task<SqlConnection> OpenAsync(DatabaseSource source, string? password, CancellationToken cancellationToken)
    {
        var builder = new SqlConnectionStringBuilder
        {
            // The port stays out: SQL Server takes it in the address itself ("srv,1433").
            DataSource = source.Server.Trim(),
            InitialCatalog = "master",
            TrustServerCertificate = source.TrustServerCertificate,
            ApplicationName = "BackupManager"
        };
        if (source.Authentication == DatabaseAuthentication.Windows)
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = source.Username;
            builder.Password = password;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Имя в квадратных скобках, как QUOTENAME: «]» внутри удваивается.</summary>
    private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

    private static BackupManagerException Failure(DatabaseSource source, string action, SqlException ex) =>
        new(ex.Number == 18456 ? ErrorCategory.Authentication : ErrorCategory.DatabaseServer,
            $"{source.Describe()}: {action} — {ex.Message}", ex.ToString(), ex);
}
