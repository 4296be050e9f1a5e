/*
 * One database's outcome, saved as JSON and rendered as a report row; a null success flag means
 * that job did not run.
 */
namespace EasyService
{
    public class DatabaseResult
    {
        public string DatabaseName { get; set; }
        public bool? MaintenanceSuccess { get; set; }
        public double MaintenanceDurationSec { get; set; }
        public bool? BackupSuccess { get; set; }
        public double BackupDurationSec { get; set; }
        public string BackupFilePath { get; set; }
        public double BackupSizeMB { get; set; }
    }
}
