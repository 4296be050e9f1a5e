using netDumbster.smtp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace EasyService.Tests
{
    // Each test runs the host with every time set to now, up to the update check, the last job of a tick.
    public class WorkerTests : IDisposable
    {
        private static readonly string _bin = AppContext.BaseDirectory;
        private static readonly string _logFile = Path.Combine(_bin, "ServiceLog.txt");
        private static readonly string _installed = Path.Combine(_bin, "update-test.txt");
        private readonly string _updateFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start();
        private Process _standIn;

        /// <summary>
        /// Each test starts from an empty log, no saved results, an update folder holding
        /// update-test.txt with v99, and no installed copy of it.
        /// </summary>
        public WorkerTests()
        {
            File.WriteAllText(_logFile, "");
            // Creating before deleting keeps Delete from failing when the folder is absent.
            Directory.CreateDirectory(Path.Combine(_bin, "Results")).Delete(true);
            File.WriteAllText(Path.Combine(_updateFolder, "update-test.txt"), "v99");
            File.Delete(_installed);
        }

        [Fact]
        public async Task EveryJobRunsAtItsTimeAndTheMergedReportIsMailed()
        {
            var backupFolder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(_updateFolder, "version.txt"), "99.0");

            await RunOneTickAsync(StartStandIn(), backupFolder);

            Assert.Equal(4, SavedResults().Count(r => r.MaintenanceSuccess == true || r.BackupSizeMB > 0 && r.BackupFilePath.StartsWith(backupFolder)));
            var report = Assert.Single(_smtp.ReceivedEmail);
            // Both databases must appear with maintenance and backup successes in the same row.
            Assert.Equal(2, Regex.Matches(report.MessageParts[0].BodyData, "<td>(ventes|compta)</td><td>Succès</td><td>[^<]*</td><td>Succès").Count);
            Assert.Equal("v99", File.ReadAllText(_installed));
        }

        [Fact]
        public async Task AnUnreachableServerMailsBothAlertsAndNoReport()
        {
            // This version is expected not to exceed the running build, so nothing is installed.
            File.WriteAllText(Path.Combine(_updateFolder, "version.txt"), "1.0.0.0");

            // Port 1 has no server, so both jobs fail on connect.
            await RunOneTickAsync(1, "");

            // Sorting makes the check independent of the order the alerts arrive in.
            Assert.Equal(new[] { "Erreur Backup", "Erreur Maintenance" }, _smtp.ReceivedEmail.Select(m => m.Subject).Order());
            Assert.False(File.Exists(_installed));
        }

        [Fact]
        public async Task FailedBackupsAreRecordedAndAMailOutageDoesNotStopTheService()
        {
            _smtp.Stop();
            // The missing /absent folder makes each of the two backups fail, and the stopped SMTP
            // server makes the report send fail.
            await RunOneTickAsync(StartStandIn(), "/absent");

            Assert.Equal(2, SavedResults().Count(r => r.BackupSuccess == false));
            Assert.Contains("Erreur envoi rapport", File.ReadAllText(_logFile));
        }

        private async Task RunOneTickAsync(int sqlPort, string backupFolder)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            using var host = Program.CreateHost(new[]
            {
                $"Settings:ConnectionString=Server=127.0.0.1,{sqlPort};Encrypt=False",
                $"Settings:BackupFolder={backupFolder}", $"Settings:UpdateFolder={_updateFolder}",
                $"Settings:MaintenanceStartTimeSpan={time}", $"Settings:BackupStartTimeSpan={time}", $"Settings:EmailSendTimeSpan={time}",
                $"Smtp:Port={_smtp.Configuration.Port}",
            });
            await host.StartAsync();
            // Polls every 100 ms for up to 60 s until the log shows the update check started.
            for (var i = 0; i < 600 && !File.ReadAllText(_logFile).Contains("Vérification mise à jour..."); i++)
                await Task.Delay(100);
            await host.StopAsync();
            Assert.Contains("Vérification mise à jour...", File.ReadAllText(_logFile));
        }

        private static DatabaseResult[] SavedResults() => Directory.GetFiles(Path.Combine(_bin, "Results"))
            .SelectMany(f => JsonSerializer.Deserialize<DatabaseResult[]>(File.ReadAllText(f))).ToArray();

        private int StartStandIn()
        {
            // The stub is started with 0 and two database names and prints the port it listens on
            // as its first output line.
            _standIn = Process.Start(new ProcessStartInfo("python3", $"{_bin}/../../../../stubs/sqlserver.py 0 ventes compta") { RedirectStandardOutput = true });
            return int.Parse(_standIn.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _smtp.Dispose();
            _standIn?.Kill();
        }
    }
}
