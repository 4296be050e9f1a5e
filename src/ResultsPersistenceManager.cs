/*
 * Keeps run results: each save writes a list as a new JSON file under Results beside the
 * executable, and a list can also be rendered as an HTML table for the daily mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EasyService
{
    public class ResultsPersistenceManager
    {
        private readonly string _resultsFolder = Path.Combine(AppContext.BaseDirectory, "Results");

        public async Task SaveResultsAsync(List<DatabaseResult> results)
        {
            Directory.CreateDirectory(_resultsFolder);
            // A timestamp plus a GUID names the file, so two saves in the same second never
            // overwrite each other.
            await File.WriteAllTextAsync(Path.Combine(_resultsFolder, $"{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.json"), JsonSerializer.Serialize(results));
        }

        public Task<string> GenerateHtmlReportAsync(List<DatabaseResult> results)
        {
            // Header columns follow the cell order of each row below; durations print with one
            // decimal and sizes with two.
            var html = new StringBuilder("<h2>Rapport quotidien EasyService</h2><table border=\"1\"><tr><th>Base</th><th>Maintenance</th><th>Durée (s)</th><th>Backup</th><th>Durée (s)</th><th>Fichier</th><th>Taille (Mo)</th></tr>");
            foreach (var r in results)
                html.Append($"<tr><td>{Encode(r.DatabaseName)}</td><td>{Outcome(r.MaintenanceSuccess)}</td><td>{r.MaintenanceDurationSec:F1}</td>"
                    + $"<td>{Outcome(r.BackupSuccess)}</td><td>{r.BackupDurationSec:F1}</td><td>{Encode(r.BackupFilePath)}</td><td>{r.BackupSizeMB:F2}</td></tr>");
            return Task.FromResult(html.Append("</table>").ToString());
        }

        private static string Outcome(bool? success) => success switch { true => "Succès", false => "Échec", null => "Non exécuté" };

        /// <summary>
        /// Encoding keeps names and paths from injecting markup; a null prints as an empty cell.
        /// </summary>
        private static string Encode(string value) => WebUtility.HtmlEncode(value ?? "");
    }
}
