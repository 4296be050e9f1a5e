/*
 * Installs a newer build from the update folder when its version.txt names a version above the
 * running assembly's; the copied files take effect only after the process restarts.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace EasyService.Export
{
    public class ServiceUpdater(AppSettings config, ILogger<ServiceUpdater> logger)
    {
        private readonly AppSettings _config = config;
        private readonly ILogger<ServiceUpdater> _logger = logger;

        public async Task CheckAndUpdateAsync()
        {
            var folder = _config.Settings.UpdateFolder ?? "";
            var versionFile = Path.Combine(folder, "version.txt");
            // No folder configured or no version file means nothing to install.
            if (folder == "" || !File.Exists(versionFile))
                return;

            // Version.Parse throws on text that is not a version, such as an empty file.
            var available = Version.Parse((await File.ReadAllTextAsync(versionFile)).Trim());
            if (available <= typeof(ServiceUpdater).Assembly.GetName().Version)
                return;

            foreach (var source in Directory.GetFiles(folder))
            {
                var target = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(source));
                // On Windows a running service's files cannot be overwritten, only renamed.
                if (File.Exists(target))
                    File.Move(target, target + ".old", true);
                // Copy does not overwrite, so it relies on the move above having freed the name; a
                // leftover .old from an earlier update is replaced by that move.
                File.Copy(source, target);
            }
            _logger.LogInformation("Version {Version} installée, active au prochain démarrage.", available);
        }
    }
}
