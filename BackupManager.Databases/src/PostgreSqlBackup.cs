using System.Diagnostics;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BackupManager.Databases;

/// <summary>
/// Копии баз PostgreSQL: список — запросом к <c>pg_database</c>, выгрузка — pg_dump в формате custom (<c>.dump</c>),
/// возврат — pg_restore. Пароль программам передаётся переменной PGPASSWORD, в командную строку он не попадает.
/// </summary>
internal sealed class PostgreSqlBackup
{
    private readonly ILogger _logger;

    public PostgreSqlBackup(ILogger logger) => _logger = logger;

    public async Task<IReadOnlyList<DatabaseInfo>> ListAsync(DatabaseSource source, string? password, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await OpenAsync(source, password, cancellationToken);
            // template0 takes no connections; template1 and postgres are the server's own.
            await using var command = new NpgsqlCommand(
                "SELECT datname, CASE WHEN has_database_privilege(datname, 'CONNECT') THEN pg_database_size(datname) ELSE 0 END, " +
                "datistemplate OR datname = 'postgres' FROM pg_database WHERE datallowconn ORDER BY datname", connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var databases = new List<DatabaseInfo>();
            while (await reader.ReadAsync(cancellationToken))
                databases.Add(new DatabaseInfo { Name = reader.GetString(0), SizeBytes = reader.GetInt64(1), IsSystem = reader.GetBoolean(2) });
            return databases;
        }
        catch (NpgsqlException ex)
        {
            throw Failure(source, "список баз", ex);
        }
    }

    public async Task<IReadOnlyList<DatabaseDumpMetadata>> DumpAsync(DatabaseSource source, string? password, string workDirectory,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var tools = PostgreSqlTools.Locate(source.ToolsDirectory ?? string.Empty);
        // An empty choice means every user database of the server, including ones added later.
        var names = source.Databases.Count > 0
            ? source.Databases
            : (await ListAsync(source, password, cancellationToken)).Where(static d => !d.IsSystem).Select(static d => d.Name).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dumped = new List<DatabaseDumpMetadata>();
        foreach (var name in names)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(name);
            var file = DumpFileNames.For(name, ".dump", used);
            var path = Path.Combine(workDirectory, file);
            await RunAsync(tools.PgDump, source, password, ["--format=custom", "--file=" + path, "--dbname=" + ConnectionName(name)], cancellationToken);
            _logger.LogInformation("{Server}: база «{Database}» выгружена в {File} ({Size} байт)",
                source.Describe(), name, file, new FileInfo(path).Length);
            dumped.Add(new DatabaseDumpMetadata { Name = name, Kind = source.Kind, ArchivePath = "databases/" + file });
        }

        return dumped;
    }

    /// <summary>
    /// Новая база создаётся пустой и наполняется из копии. В существующую (при замене) pg_restore кладёт объекты копии,
    /// удаляя одноимённые; то, чего в копии нет, остаётся.
    /// </summary>
    public async Task RestoreAsync(DatabaseSource source, string? password, string dumpFilePath, string targetName,
        bool replaceExisting, CancellationToken cancellationToken)
    {
        var tools = PostgreSqlTools.Locate(source.ToolsDirectory ?? string.Empty);
        bool exists;
        try
        {
            await using var connection = await OpenAsync(source, password, cancellationToken);
            await using (var check = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name)", connection))
            {
                check.Parameters.AddWithValue("name", targetName);
                exists = (bool)(await check.ExecuteScalarAsync(cancellationToken))!;
            }

            if (exists && !replaceExisting)
                throw new ConfigurationException(
                    $"База «{targetName}» уже есть на сервере {source.Describe()}: выберите другое имя или восстановление поверх неё.",
                    $"pg_database содержит «{targetName}», замена не разрешена.");
            if (!exists)
            {
                // Database names cannot be parameters; the name is quoted as an identifier instead.
                await using var create = new NpgsqlCommand($"CREATE DATABASE {QuoteIdentifier(targetName)} TEMPLATE template0", connection);
                await create.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        catch (NpgsqlException ex)
        {
            throw Failure(source, "подготовка базы «" + targetName + "»", ex);
        }

        List<string> arguments = ["--dbname=" + ConnectionName(targetName)];
        if (exists) arguments.AddRange(["--clean", "--if-exists"]);
        arguments.Add(dumpFilePath);
        await RunAsync(tools.PgRestore, source, password, arguments, cancellationToken);
        _logger.LogInformation("{Server}: база «{Database}» восстановлена из {File}", source.Describe(), targetName, dumpFilePath);
    }

    private static async Task<NpgsqlConnection> OpenAsync(DatabaseSource source, string? password, CancellationToken cancellationToken)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = source.Server.Trim(), Port = source.Port > 0 ? source.Port : 5432, Username = source.Username, Password = password, Database = "postgres"
        };
        var connection = new NpgsqlConnection(builder.ConnectionString);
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

    /// <summary>pg_dump или pg_restore с адресом и входом источника; ошибка программы — её текст из stderr.</summary>
    private async Task RunAsync(string tool, DatabaseSource source, string? password, IEnumerable<string> arguments,
        CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var argument in (string[])["--host=" + source.Server.Trim(), "--username=" + source.Username, "--no-password"])
            start.ArgumentList.Add(argument);
        // Port 0 leaves the tools their default port.
        if (source.Port > 0) start.ArgumentList.Add("--port=" + source.Port);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        if (password is not null) start.Environment["PGPASSWORD"] = password;

        _logger.LogDebug("Запуск {Tool} {Arguments}", tool, string.Join(" ", start.ArgumentList));
        using var process = Process.Start(start)
            ?? throw new BackupManagerException(ErrorCategory.DatabaseServer, $"Не удалось запустить {Path.GetFileName(tool)}.", tool);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var text = (await errors).Trim();
        if (process.ExitCode != 0)
            throw new BackupManagerException(ErrorCategory.DatabaseServer,
                $"{Path.GetFileName(tool)} завершился с ошибкой (сервер {source.Describe()}): {(text.Length > 1500 ? text[..1500] + " …" : text)}",
                $"{tool}: код {process.ExitCode}.");
    }

    /// <summary>
    /// Имя базы строкой подключения: голое имя со знаком «=» pg_dump принял бы за строку подключения.
    /// </summary>
    private static string ConnectionName(string name) => "dbname='" + name.Replace(@"\", @"\\").Replace("'", @"\'") + "'";

    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static BackupManagerException Failure(DatabaseSource source, string action, NpgsqlException ex) =>
        new(ex is PostgresException { SqlState: "28P01" or "28000" } ? ErrorCategory.Authentication : ErrorCategory.DatabaseServer,
            $"{source.Describe()}: {action} — {ex.Message}", ex.ToString(), ex);
}
