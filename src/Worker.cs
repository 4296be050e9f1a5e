/*
 * A hosted loop wakes every minute and runs SQL Server maintenance, backups, an HTML email report
 * and an update check. Each runs at most once per calendar day, when the clock is within a minute
 * of its configured time. Maintenance and backup results are kept in two lists. The report step
 * merges those lists per database, mails the result and then clears them. A job's last-run date is
 * set only after it succeeds, so a failed job is tried again on a later tick while still inside
 * its window. Messages go both to the logger and to a text file next to the executable.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace EasyService
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly AppSettings _config;
        private readonly SqlServerManager _sqlManager;
        private readonly EmailSenderMailKit _emailSender;
        private readonly ResultsPersistenceManager _resultsManager;
        private readonly Export.ServiceUpdater _serviceUpdater;
        private readonly string _logFile;

        /// <summary>
        /// MinValue makes the first date comparison pass, so each job is eligible on the service's
        /// first day.
        /// </summary>
        private DateTime _lastMaintenanceDate = DateTime.MinValue;
        private DateTime _lastBackupDate = DateTime.MinValue;
        private DateTime _lastReportDate = DateTime.MinValue;
        private DateTime _lastUpdateCheckDate = DateTime.MinValue;

        /// <summary>
        /// These lists carry results from the maintenance and backup runs to SendDailyReportAsync,
        /// which clears them after a report is sent.
        /// </summary>
        private List<DatabaseResult> _lastMaintenanceResults = new();
        private List<DatabaseResult> _lastBackupResults = new();

        public Worker(
            ILogger<Worker> logger,
            AppSettings config,
            SqlServerManager sqlManager,
            EmailSenderMailKit emailSender,
            ResultsPersistenceManager resultsManager,
            Export.ServiceUpdater serviceUpdater)
        {
            _logger = logger;
            _config = config;
            _sqlManager = sqlManager;
            _emailSender = emailSender;
            _resultsManager = resultsManager;
            _serviceUpdater = serviceUpdater;
            // Every Log call appends to this one file beside the executable.
            _logFile = Path.Combine(AppContext.BaseDirectory, "ServiceLog.txt");
        }

        private void LogCurrentUser()
        {
            try
            {
                // WindowsIdentity only works on Windows, and any exception is logged instead of
                // stopping startup.
                var who = WindowsIdentity.GetCurrent().Name;
                Log($"🔐 Le service s'exécute sous le compte : {who}");
            }
            catch (Exception ex)
            {
                Log($"⚠ Impossible de déterminer le compte : {ex.Message}");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Log("Service démarré.");
            LogCurrentUser();

            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.Now.TimeOfDay;

                try
                {
                    var today = DateTime.Now.Date;

                    // Maintenance
                    if (_lastMaintenanceDate.Date < today)
                    {
                        // The window is one minute on either side of the start time. For example,
                        // with a 02:00 start, a tick at 02:00:40 is 0.67 minutes away and runs the
                        // job, while a tick at 02:01:10 is 1.17 minutes away and does not.
                        if (Math.Abs((now - _config.Settings.MaintenanceStartTimeSpan).TotalMinutes) < 1)
                            await RunMaintenanceAsync();
                    }

                    // Backup
                    if (_lastBackupDate.Date < today)
                    {
                        if (Math.Abs((now - _config.Settings.BackupStartTimeSpan).TotalMinutes) < 1)
                            await RunBackupAsync();
                    }

                    // Daily Report
                    if (_lastReportDate.Date < today)
                    {
                        // The report and the update check use the same configured time, and the
                        // report is evaluated first on each tick.
                        if (Math.Abs((now - _config.Settings.EmailSendTimeSpan).TotalMinutes) < 1)
                            await SendDailyReportAsync();
                    }

                    // Auto-update check (exemple : toutes les jours à l'heure d'envoi de mail)
                    if (_lastUpdateCheckDate.Date < today)
                    {
                        if (Math.Abs((now - _config.Settings.EmailSendTimeSpan).TotalMinutes) < 1)
                            await RunUpdateCheckAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log($"❌ Erreur générale: {ex.Message}");
                    // A failure here is logged and emailed, and the loop goes on to the delay.
                    await _emailSender.SendErrorNotificationAsync("Erreur critique EasyService", $"<pre>{ex}</pre>");
                }

                // Passing the token makes the delay throw when the service stops, which ends
                // ExecuteAsync.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }

        private async Task RunMaintenanceAsync()
        {
            try
            {
                _lastMaintenanceResults = await _sqlManager.RunMaintenanceForAllDatabasesAsync();
                Log($"Maintenance terminée ({_lastMaintenanceResults.Count} bases).");

                await _resultsManager.SaveResultsAsync(_lastMaintenanceResults);
                // The date is stamped only after the results are saved. If the save throws, the
                // job can run again on another tick inside the window.
                _lastMaintenanceDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                Log($"Erreur maintenance: {ex.Message}");
                await _emailSender.SendErrorNotificationAsync("Erreur Maintenance", ex.Message);
            }
        }

        private async Task RunBackupAsync()
        {
            try
            {
                _lastBackupResults = await _sqlManager.RunBackupForAllDatabasesAsync();
                Log($"Backup terminé ({_lastBackupResults.Count} bases).");

                await _resultsManager.SaveResultsAsync(_lastBackupResults);
                _lastBackupDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                Log($"Erreur backup: {ex.Message}");
                await _emailSender.SendErrorNotificationAsync("Erreur Backup", ex.Message);
            }
        }

        private async Task SendDailyReportAsync()
        {
            try
            {
                var allResults = MergeResults(_lastMaintenanceResults, _lastBackupResults);
                // Returning here leaves _lastReportDate unchanged, so every tick inside the window
                // tries the report again.
                if (allResults.Count == 0)
                    return;

                var html = await _resultsManager.GenerateHtmlReportAsync(allResults);
                if (string.IsNullOrEmpty(html))
                    return;

                await _emailSender.SendReportAsync($"Rapport quotidien EasyService - {DateTime.Now:yyyy-MM-dd}", html);
                _lastReportDate = DateTime.Now;

                // Clearing stops a later report from resending today's results when maintenance or
                // backup does not run again.
                _lastMaintenanceResults.Clear();
                _lastBackupResults.Clear();
            }
            catch (Exception ex)
            {
                Log($"Erreur envoi rapport: {ex.Message}");
                await _emailSender.SendErrorNotificationAsync("Erreur Envoi Rapport", ex.Message);
            }
        }

        private async Task RunUpdateCheckAsync()
        {
            try
            {
                Log("Vérification mise à jour...");
                await _serviceUpdater.CheckAndUpdateAsync();
                _lastUpdateCheckDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Update check failures are only logged, not emailed. The date stays unset, so the
                // check is retried while the window is open.
                Log($"Erreur update check: {ex.Message}");
            }
        }

        /// <summary>
        /// The merge is keyed by DatabaseName. Maintenance entries go in first, and a matching
        /// backup copies its four backup fields onto the existing object, changing the items in
        /// _lastMaintenanceResults. For example, maintenance [A, B] and backup [B, C] give A, B
        /// with B's backup data, and C. If a name repeats within one list, the later entry wins.
        /// </summary>
        private List<DatabaseResult> MergeResults(List<DatabaseResult> maintenance, List<DatabaseResult> backup)
        {
            var dict = new Dictionary<string, DatabaseResult>();

            foreach (var r in maintenance)
                dict[r.DatabaseName] = r;

            foreach (var b in backup)
            {
                if (dict.ContainsKey(b.DatabaseName))
                {
                    var existing = dict[b.DatabaseName];
                    existing.BackupSuccess = b.BackupSuccess;
                    existing.BackupDurationSec = b.BackupDurationSec;
                    existing.BackupFilePath = b.BackupFilePath;
                    existing.BackupSizeMB = b.BackupSizeMB;
                }
                else
                {
                    dict[b.DatabaseName] = b;
                }
            }

            return new List<DatabaseResult>(dict.Values);
        }

        private void Log(string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}";
            _logger.LogInformation(line);
            // File write errors are ignored, so a locked or unwritable log file never breaks a
            // job.
            try { File.AppendAllText(_logFile, line + Environment.NewLine); } catch { }
        }
    }
}
