/*
 * Database server type: SQL Server or PostgreSQL, as DatabaseSource.Describe labels it.
 */
namespace BackupManager.Core.Model;

public enum DatabaseKind
{
    MsSql,
    PostgreSql
}
