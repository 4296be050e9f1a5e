/*
 * Runs a job against each online user database of the configured SQL Server over one connection,
 * returning one result per database; maintenance checks integrity then updates statistics, backup
 * writes a .bak file and records its size.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace EasyService
{
    public class SqlServerManager(AppSettings config)
    {
        private readonly AppSettings _config = config;

        /// <summary>
        /// QUOTENAME builds a three-part name such as [ventes].sys.sp_updatestats, so statistics
        /// are updated inside the target database while the connection stays where it is.
        /// </summary>
        public Task<List<DatabaseResult>> RunMaintenanceForAllDatabasesAsync() => RunForAllDatabasesAsync(async (connection, r) =>
            (r.MaintenanceSuccess, r.MaintenanceDurationSec) = await TryExecuteAsync(connection, r.DatabaseName,
                "DBCC CHECKDB (@db) WITH NO_INFOMSGS; DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.sys.sp_updatestats'; EXEC @proc;"));

        public Task<List<DatabaseResult>> RunBackupForAllDatabasesAsync() => RunForAllDatabasesAsync(async (connection, r) =>
        {
            // The server writes to this path and this process then measures it, so the folder must
            // be reachable under the same name from both.
            r.BackupFilePath = Path.Combine(_config.Settings.BackupFolder, $"{r.DatabaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
            (r.BackupSuccess, r.BackupDurationSec) = await TryExecuteAsync(connection, r.DatabaseName, "BACKUP DATABASE @db TO DISK = @path WITH INIT", r.BackupFilePath);
            if (r.BackupSuccess == true)
                r.BackupSizeMB = new FileInfo(r.BackupFilePath).Length / 1048576.0;
        });

        private async Task<List<DatabaseResult>> RunForAllDatabasesAsync(Func<SqlConnection, DatabaseResult, Task> job)
        {
            await using var connection = new SqlConnection(_config.Settings.ConnectionString);
            await connection.OpenAsync();

            var results = new List<DatabaseResult>();
            // IDs 1 to 4 are the system databases, so only user databases are kept.
            await using (var command = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE'", connection))
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    results.Add(new DatabaseResult { DatabaseName = reader.GetString(0) });
            }

            // The reader is closed before any job runs because the connection carries one active
            // command at a time; jobs run one after another.
            foreach (var result in results)
                await job(connection, result);
            return results;
        }

        private static async Task<(bool, double)> TryExecuteAsync(SqlConnection connection, string database, string sql, string path = "")
        {
            var watch = Stopwatch.StartNew();
            // A timeout of zero lets long checks and backups run without limit.
            await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
            command.Parameters.AddWithValue("@db", database);
            command.Parameters.AddWithValue("@path", path);
            try
            {
                await command.ExecuteNonQueryAsync();
                return (true, watch.Elapsed.TotalSeconds);
            }
            catch (SqlException)
            {
                return (false, watch.Elapsed.TotalSeconds);
            }
        }
    }
}
