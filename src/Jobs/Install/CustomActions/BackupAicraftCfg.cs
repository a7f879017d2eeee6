/*
 * Before files are installed for esp-platform products, copies each aircraft.cfg that the job
 * delivers and that already exists in the target folder to a sibling backup file. This keeps the
 * version that was in place before the install. Uninstall does nothing.
 */
using System;
using System.IO;
using System.Linq;
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using Saturn.Jobs.Install;
using Saturn.Jobs.Uninstall;
using Saturn.Models;

namespace Saturn.Jobs.Install.CustomActions;

[ProductSelector(PlatformSlug = "esp", InstallStage = InstallStage.PreInstall, UninstallStage = InstallStage.PreInstall)]
internal class BackupAicraftCfg : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        // A group qualifies when any of its relative paths contains aircraft.cfg
        // case-insensitively, so a name like aircraft.cfg.bak also matches.
        var aircraftCfgFiles = job.RequiredFiles.Where(q => q.RelativePath.Count(r => r.ToLower().Contains("aircraft.cfg")) > 0).ToList();
        foreach (var aircraftCfgFileGroup in aircraftCfgFiles)
        {
            // Only the group's aircraft.cfg paths are backed up, so other files of the group never
            // take or overwrite a backup name.
            foreach (var aircraftCfgFile in aircraftCfgFileGroup.RelativePath.Where(r => r.ToLower().Contains("aircraft.cfg")))
            {
                // Extension is replaced, e.g. SimObjects\A\aircraft.cfg becomes
                // SimObjects\A\aircraft.backup-talmevik, overwritten on each install.
                var backupPath = Path.Combine(job.TargetPath, Path.ChangeExtension(aircraftCfgFile, "backup-talmevik"));
                var originalPath = Path.Combine(job.TargetPath, aircraftCfgFile);

                // Paths with no existing original are skipped, so no backup file is created for
                // them.
                if (File.Exists(originalPath))
                {
                    try
                    {
                        File.Copy(originalPath, backupPath, true);
                    }
                    catch (Exception ex)
                    {
                        // A failed copy is logged and the loop moves on to the next file.
                        ConsoleHelper.Error($"Failed to backup {aircraftCfgFile}");
                    }
                }
            }
        }
    }

    public void OnUninstall(UninstallJob job)
    {
        
    }
}
