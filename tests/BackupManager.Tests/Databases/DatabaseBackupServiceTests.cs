using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Databases;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

namespace BackupManager.Tests.Databases;

/// <summary>Копии баз PostgreSQL сервером на 127.0.0.1 (tests/servers/postgres.sh) и отказы службы баз.</summary>
public sealed class DatabaseBackupServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The service reaches this value only through the secret store, and the direct helper
    /// connections use it as well, so both sides log in with the same password.
    /// </summary>
    private static readonly string Password = Environment.GetEnvironmentVariable("PG_TEST_PASSWORD") ?? "backup-test";
    /// <summary>
    /// An unset or non-numeric PG_TEST_PORT falls back to 5432.
    /// </summary>
    private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("PG_TEST_PORT"), out var port) ? port : 5432;

    /// <summary>
    /// Eight lowercase hex characters from a new Guid, for example bmtest_1a2b3c4d. Because the
    /// name is lowercase, the unquoted names in CREATE and DROP match the names PostgreSQL stores,
    /// since it folds unquoted identifiers to lower case.
    /// </summary>
    private readonly string _prefix = "bmtest_" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Nothing creates this folder here, so DisposeAsync deletes it only if it exists after the
    /// test.
    /// </summary>
    private readonly string _work = Path.Combine(Path.GetTempPath(), "bm-db-" + Guid.NewGuid().ToString("N"));
    private readonly MemorySecrets _secrets = new();
    private readonly DatabaseBackupService _service;

    public DatabaseBackupServiceTests() => _service = new DatabaseBackupService(_secrets, NullLogger<DatabaseBackupService>.Instance);

    /// <summary>
    /// Source() with no names is used for listing and restores; dumps pass the database names to
    /// copy. PasswordSecretId must match the id set in InitializeAsync.
    /// </summary>
    private DatabaseSource Source(params string[] databases) => new()
    {
        Kind = DatabaseKind.PostgreSql, Server = "127.0.0.1", Port = Port, Username = "postgres",
        PasswordSecretId = "db.password.test", Databases = databases
    };

    public async Task InitializeAsync()
    {
        // The secret is set before any service call because the source carries only its id.
        await _secrets.SetAsync("db.password.test", Password, CancellationToken.None);
        foreach (var (suffix, value) in new[] { ("a", "alpha"), ("b", "beta") })
        {
            // CREATE DATABASE runs while connected to the maintenance database postgres. The table
            // and its row are then made in a second connection to the new database.
            await Sql("postgres", $"CREATE DATABASE {_prefix}_{suffix}");
            await Sql($"{_prefix}_{suffix}", $"CREATE TABLE items (name text); INSERT INTO items VALUES ('{value}')");
        }
    }

    public async Task DisposeAsync()
    {
        // The copy database exists only after the first test, so IF EXISTS lets both tests dispose
        // the same way. WITH (FORCE) ends other sessions still connected to a database, so the
        // drop is not refused.
        foreach (var name in new[] { "a", "b", "copy" })
            await Sql("postgres", $"DROP DATABASE IF EXISTS {_prefix}_{name} WITH (FORCE)");
        if (Directory.Exists(_work)) Directory.Delete(_work, recursive: true);
    }

    [Fact]
    public async Task Lists_dumps_restores_under_a_new_name_and_replaces()
    {
        // The listing covers both user databases and system databases; the seeded one must report
        // a size above zero.
        var listed = await _service.ListDatabasesAsync(Source(), CancellationToken.None);
        Assert.Contains(listed, d => d.Name == _prefix + "_a" && !d.IsSystem && d.SizeBytes > 0);
        Assert.Contains(listed, d => d.Name == "postgres" && d.IsSystem);

        // The dumps come back in the order the names were given. Each one has the archive path
        // databases/<name>.dump and a file of the same name in the work folder.
        var dumps = await _service.DumpAsync(Source(_prefix + "_a", _prefix + "_b"), _work, null, CancellationToken.None);
        Assert.Equal([_prefix + "_a", _prefix + "_b"], dumps.Select(d => d.Name));
        Assert.All(dumps, d => Assert.Equal(DatabaseKind.PostgreSql, d.Kind));
        Assert.Equal("databases/" + _prefix + "_a.dump", dumps[0].ArchivePath);
        var dumpA = Path.Combine(_work, _prefix + "_a.dump");
        Assert.True(File.Exists(dumpA) && File.Exists(Path.Combine(_work, _prefix + "_b.dump")));

        var copy = _prefix + "_copy";
        // The target name is padded with spaces, and the next line reads from the unpadded name,
        // so the service must trim it. Passing false means an existing database is not replaced.
        await _service.RestoreAsync(Source(), dumps[0], dumpA, " " + copy + " ", false, CancellationToken.None);
        Assert.Equal("alpha", await Scalar(copy, "SELECT name FROM items"));

        // The name is taken now: without replacement it is refused, with it the copy's rows come back.
        await Assert.ThrowsAsync<ConfigurationException>(() => _service.RestoreAsync(Source(), dumps[0], dumpA, copy, false, CancellationToken.None));
        // The row is changed so that the replacing restore can be seen to overwrite it.
        await Sql(copy, "UPDATE items SET name = 'changed'");
        await _service.RestoreAsync(Source(), dumps[0], dumpA, copy, true, CancellationToken.None);
        // string_agg joins all rows, so a result of exactly alpha means one row came back and
        // nothing left over from the changed copy remains, such as alpha,changed.
        Assert.Equal("alpha", await Scalar(copy, "SELECT string_agg(name, ',') FROM items"));
    }

    [Fact]
    public async Task Refuses_empty_address_missing_password_and_a_dump_of_another_kind()
    {
        // A blank server is refused as a configuration fault, before any connection is needed.
        await Assert.ThrowsAsync<ConfigurationException>(() =>
            _service.ListDatabasesAsync(Source() with { Server = " " }, CancellationToken.None));
        // This secret id was never set, so MemorySecrets returns null for it.
        await Assert.ThrowsAsync<ConfigurationException>(() =>
            _service.ListDatabasesAsync(Source() with { PasswordSecretId = "db.password.absent" }, CancellationToken.None));

        // The dump's Kind is MsSql while the source is PostgreSQL. No file exists at the given
        // .bak path.
        var sqlServerDump = new DatabaseDumpMetadata { Name = "sales", Kind = DatabaseKind.MsSql, ArchivePath = "databases/sales.bak" };
        await Assert.ThrowsAsync<ConfigurationException>(() =>
            _service.RestoreAsync(Source(), sqlServerDump, Path.Combine(_work, "sales.bak"), "sales", false, CancellationToken.None));

        // A wrong password is told apart from configuration faults: it surfaces as a
        // BackupManagerException in the Authentication category.
        var wrong = Source() with { PasswordSecretId = "db.password.wrong" };
        await _secrets.SetAsync("db.password.wrong", "not-the-password", CancellationToken.None);
        var denied = await Assert.ThrowsAsync<BackupManagerException>(() => _service.ListDatabasesAsync(wrong, CancellationToken.None));
        Assert.Equal(ErrorCategory.Authentication, denied.Category);
    }

    /// <summary>
    /// With pooling off, disposing a connection ends its server session instead of keeping it idle
    /// in a pool.
    /// </summary>
    private static NpgsqlConnection Connect(string database) => new(new NpgsqlConnectionStringBuilder
    {
        Host = "127.0.0.1", Port = Port, Username = "postgres", Password = Password, Database = database, Pooling = false
    }.ConnectionString);

    /// <summary>
    /// Opens a fresh connection for each statement. It is used for DDL and seed data, and the SQL
    /// text is executed as given.
    /// </summary>
    private static async Task Sql(string database, string sql)
    {
        await using var connection = Connect(database);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of the first row, for assertions on restored data.
    /// </summary>
    private static async Task<object?> Scalar(string database, string sql)
    {
        await using var connection = Connect(database);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// A dictionary-backed ISecretStore whose contents live only as long as the test instance.
    /// </summary>
    private sealed class MemorySecrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = new();

        /// <summary>
        /// An absent id yields null instead of throwing, and the service is expected to refuse on
        /// that null.
        /// </summary>
        public Task<string?> GetAsync(string secretId, CancellationToken cancellationToken) =>
            Task.FromResult(_values.GetValueOrDefault(secretId));

        public Task SetAsync(string secretId, string secretValue, CancellationToken cancellationToken)
        {
            // Setting an existing id overwrites its value.
            _values[secretId] = secretValue;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The bool returned by Remove is wrapped in a Task, and callers see it only as a Task.
        /// </summary>
        public Task DeleteAsync(string secretId, CancellationToken cancellationToken) => Task.FromResult(_values.Remove(secretId));
    }
}
