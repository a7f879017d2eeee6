/*
 * Removes an installed product from a simulator on a worker thread and reports the end through the
 * Complete event. StartAsync starts that thread and returns at once. Execute then runs
 * pre-uninstall actions and restores disabled-file mutations on esp and xp. It dispatches on
 * Job.InstallType to the library, legacy or custom path, rebuilds ObjectFlow on esp, runs
 * post-uninstall actions and raises Complete. Library uninstalls remove simulator entries named
 * after the product's folders and then the product folder. Legacy uninstalls delete paths relative
 * to the simulator root, and custom uninstalls delete paths relative to the installation folder.
 * Most file errors are swallowed so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using Talmevik.Utilities.Models.Configuration;
using Saturn.Interfaces;
using Saturn.Utilities.Configuration.AddonXml;
using Saturn.Utilities.Configuration.ObjectFlow;
using Saturn.Jobs.Install.CustomActions;
using Saturn.Messages;
using Saturn.Messages.Core;
using Saturn.Models;
using Saturn.Utilities;
using Saturn.Utilities.Configuration;
using Saturn.Utilities.Configuration.Scenery;
using Saturn.Utilities.Extensions;
using Saturn.Utilities.XPlane;
using Simulator = Saturn.Models.Simulator;

namespace Saturn.Jobs.Uninstall;

public class UninstallJobRunner : IJobRunner
{
    /// <summary>
    /// Created in the constructor and started by StartAsync; Thread.Start throws if called a second
    /// time, so StartAsync is meant to be called once.
    /// </summary>
    private readonly Thread thread;
    public UninstallJob Job;

    public int ID { get; }
    public bool Success { get; set; }
    public double Progress { get; set; }
    public StatusMessage StatusMessage { get; set; }
    /// <summary>
    /// Raised at the end of Execute, on the worker thread, with a response carrying Status true and
    /// the job ID.
    /// </summary>
    public event EventHandler<IMessage> Complete;

    /// <summary>
    /// Copies the job ID and creates the worker thread without starting it.
    /// </summary>
    public UninstallJobRunner(UninstallJob job)
    {
        Job = job;
        ID = job.ID;
        thread = new Thread(Execute);
    }

    public void Cancel()
    {
    }

    /// <summary>
    /// The returned task is already complete, so awaiting it does not wait for the uninstall; the
    /// end is signalled only by Complete. The token is not observed.
    /// </summary>
    public Task StartAsync(CancellationToken token = default)
    {
        thread.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the whole uninstall in a fixed order: pre-uninstall actions see the product still in
    /// place, and post-uninstall actions and Complete come after every delete and configuration
    /// rebuild. An exception from any step other than the ObjectFlow rebuild leaves Execute early,
    /// and Complete is then not raised.
    /// </summary>
    public void Execute()
    {
        RunActions(InstallStage.PreUninstall);

        // Disabled-file mutations are handled only on these two platform slugs. The mutator must
        // load its configs before RestoreMutation can undo the changes recorded for this product
        // slug, and a blank slug skips the restore.
        if (Job.PlatformSlug == "esp" || Job.PlatformSlug == "xp")
        {
            var disableFileMutator = new DisableFileMutator(Job.Simulator, Job.Libraries);
            disableFileMutator.LoadConfigs();

            if (!string.IsNullOrWhiteSpace(Job.Slug))
            {
                disableFileMutator.RestoreMutation(Job.Slug);
            }
        }

        // Exactly one uninstall path runs; an InstallType outside these three deletes nothing but
        // still runs the rebuild, post actions and Complete.
        if (Job.InstallType == InstallType.Library)
        {
            LibraryUninstall();
        }
        else if (Job.InstallType == InstallType.Legacy)
        {
            // Waited for, so its file work is done before ObjectFlow is rebuilt, post actions run
            // and Complete is raised.
            LegacyUninstall().Wait();
        }
        else if (Job.InstallType == InstallType.Custom)
        {
            CustomUninstall();
        }

        // Rebuilt and saved only after the files are gone; a failure is logged and does not stop
        // post actions or Complete.
        if (Job.PlatformSlug == "esp")
        {
            try
            {
                var objectFlowConfiguration = new ObjectFlowConfiguration(Job.Simulator.Path);
                objectFlowConfiguration.Rebuild();
                objectFlowConfiguration.Save();
            }
            catch (Exception e)
            {
                ConsoleHelper.Error("Couldn't rebuild ObjectFlow configuration.");
                Console.WriteLine(e);
            }
        }

        RunActions(InstallStage.PostUninstall);

        Complete?.Invoke(this, new ResponseMessage<UninstallResponseMessage>(new UninstallResponseMessage { Status = true }, true, Job.ID));
    }

    /// <summary>
    /// Collects custom actions for this stage, matched in three queries: by product slug, then by
    /// simulator abbreviation, then by platform base. OnUninstall is called on each action in that
    /// order. Each query starts from the full action list, so an action matching two filters is
    /// instantiated and run twice. An exception from one action stops the rest.
    /// </summary>
    public void RunActions(InstallStage stage)
    {
        var customInstallActions = ProductSelectorHelper
            .GetAllInstallActions()
            .FilterBySlug(Job.Slug)
            .FilterByUninstallStage(stage)
            .Instantiate();

        customInstallActions.AddRange(ProductSelectorHelper
            .GetAllInstallActions()
            .FilterBySimulatorSlug(Job.Simulator.Abbreviation)
            .FilterByUninstallStage(stage)
            .Instantiate());

        customInstallActions.AddRange(ProductSelectorHelper
            .GetAllInstallActions()
            .FilterByPlatformSlug(Job.Simulator.Base)
            .FilterByUninstallStage(stage)
            .Instantiate());

        foreach (var action in customInstallActions)
        {
            action.OnUninstall(Job);
        }
    }

    /// <summary>
    /// Undoes an install made into a library folder outside the simulator. For each platform, each
    /// top-level folder under the product's platform subfolder (Airports, Community, Custom
    /// Scenery, or scenery for afs2) names an entry in the simulator that is removed. After that,
    /// the product folder is deleted, s: shortcuts are removed and, on esp, the scenery
    /// configuration is rebuilt.
    /// </summary>
    private void LibraryUninstall()
    {
        Console.WriteLine("Executing Uninstall Job - Library");

        if (Job.PlatformSlug == "twrsim")
        {
            // For example, InstallationPath\Airports\ABCD leads to removing
            // Simulator.Path\Airports\ABCD.
            var airportsPath = Path.Combine(Job.InstallationPath, "Airports");
            if (Directory.Exists(airportsPath))
            {
                var airportFolders = Directory.GetDirectories(airportsPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var airportFolder in airportFolders)
                {
                    var dirInfo = new DirectoryInfo(airportFolder);
                    if (dirInfo is { Exists: true })
                    {
                        var dirName = dirInfo.Name;
                        var path = Path.GetFullPath(Path.Combine(Job.Simulator.Path, "Airports", dirName));
                        try
                        {
                            if (Directory.Exists(path))
                            {
                                // Non-recursive delete: a directory link goes without touching its
                                // target, while a real folder with content throws and is silently
                                // kept.
                                Directory.Delete(path);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        if (Job.PlatformSlug == "msfs" || Job.PlatformSlug == "msfs24")
        {
            var communityPath = Path.Combine(Job.InstallationPath, "Community");
            if (Directory.Exists(communityPath))
            {
                var communityFolders = Directory.GetDirectories(communityPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var communityFolder in communityFolders)
                {
                    var dirInfo = new DirectoryInfo(communityFolder);
                    if (dirInfo is { Exists: true })
                    {
                        var dirName = dirInfo.Name;
                        var path = Path.GetFullPath(Path.Combine(Job.Simulator.Path, "Community", dirName));

                        try
                        {
                            if (Directory.Exists(path))
                            {
                                Directory.Delete(path);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        if (Job.PlatformSlug == "xp")
        {
            var basePath = Path.Join(Job.InstallationPath, "Custom Scenery");
            List<string> sceneryFolders = new List<string>();
            if (Directory.Exists(basePath))
            {
                sceneryFolders = Directory.GetDirectories(basePath, "*", SearchOption.TopDirectoryOnly).ToList();
            }

            foreach (var folder in sceneryFolders)
            {
                // Takes the last segment by splitting on the current OS separator, giving the same
                // folder name that DirectoryInfo.Name gives in the branches above.
                var dirName = folder.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? '\\' : '/').Last();
                var path = Path.GetFullPath(Path.Combine(Job.Simulator.Path, "Custom Scenery", dirName));

                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path);
                    }
                }
                catch
                {
                }
            }

            // scenery_packs.ini is written only when Configuration.XP.EnableAutomaticLayering is
            // on; otherwise the file is left as it is.
            var sp = new XPlaneSceneryPacks(Job.Simulator.Path);
            if (Job.Configuration.XP.EnableAutomaticLayering)
            {
                sp.SaveSceneryPacks();
            }
            else
            {
                ConsoleHelper.Info("Skipping writing to scenery_packs.ini: user disabled automatic layering");
            }
        }

        if (Job.Simulator.Abbreviation == "afs2")
        {
            // The add-ons scenery folder sits beside the simulator path, one level up, so the ".."
            // segment reaches that sibling folder.
            var afs2Community = Path.Combine(Job.Simulator.Path, "..", "Aerofly FS 2 Flight Simulator AddOns", "scenery");
            var productScenery = Path.Combine(Job.InstallationPath, "scenery");
            if (Directory.Exists(productScenery))
            {
                var productSceneryFolders = Directory.GetDirectories(productScenery, "*", SearchOption.TopDirectoryOnly);
                foreach (var productSceneryFolder in productSceneryFolders)
                {
                    var symLinkToRemove = Path.Combine(afs2Community, Path.GetFileName(productSceneryFolder));

                    try
                    {
                        if (Directory.Exists(symLinkToRemove))
                        {
                            Directory.Delete(symLinkToRemove);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Up to 10 attempts to delete the product folder recursively. Each failure retries at once
        // with no delay, and after the tenth failure the folder is left and the method goes on. A
        // folder that is already gone counts as success.
        int tries = 10;
        while (tries-- > 0)
        {
            try
            {
                if (Directory.Exists(Job.InstallationPath))
                {
                    Directory.Delete(Job.InstallationPath, true);
                }
            }
            catch
            {
                continue;
            }
            break;
        }

        // Entries with the s: prefix name start menu shortcuts; every other entry is ignored by
        // library uninstalls.
        foreach (var path in Job.LegacyProductUninstallData.UninstallMiscFiles.Where(q => q.StartsWith("s:")))
        {
            DeleteShortcut(path);
        }

        // Rebuilt from the job's simulator and libraries after the product folder is gone, then
        // saved; errors are only logged.
        if (Job.Simulator.Base == "esp")
        {
            try
            {
                ISceneryConfiguration sceneryConfiguration = new SceneryConfiguration(Job.Simulator, Job.Libraries);
                sceneryConfiguration.Rebuild();
                sceneryConfiguration.Save(true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// Deletes what the uninstall data lists, relative to InstallationPath. Entries are read by
    /// prefix: d: marks a path, s: a start menu shortcut, and anything else is a path whose last
    /// segment may hold a * wildcard. Shortcuts are removed last, after the files and the version
    /// marker.
    /// </summary>
    private void CustomUninstall()
    {
        Console.WriteLine("Executing Uninstall Job - Custom");

        var pathsToBeRemoved = new List<string>();
        var startMenuShortcuts = new List<string>();

        foreach (var path in Job.LegacyProductUninstallData.UninstallMiscFiles)
        {
            string filePath;

            if (path.StartsWith("d:"))
            {
                // Drops the two-character prefix: "d:Docs" gives "Docs".
                filePath = path.Substring(2);
            }
            else if (path.StartsWith("s:"))
            {
                startMenuShortcuts.Add(path.Substring(2));
                continue;
            }
            else
            {
                // Only the file-name part is a pattern: for "Scripts\*.cfg" the Scripts folder is
                // listed with pattern *.cfg, top level only and files only. A missing folder skips
                // the entry, and the full paths returned have InstallationPath removed so they are
                // relative like the rest.
                if (path.Contains("*"))
                {
                    var target = Path.Join(Job.InstallationPath, path);
                    var pattern = Path.GetFileName(target);
                    var targetDirectory = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetDirectory))
                    {
                        continue;
                    }

                    var matchingFiles = Directory.GetFiles(targetDirectory, pattern).ToList();
                    matchingFiles = matchingFiles.Select(f => f.Replace(Job.InstallationPath, "")).ToList();

                    pathsToBeRemoved.AddRange(matchingFiles);
                    continue;
                }

                filePath = path;
            }

            pathsToBeRemoved.Add(filePath);
        }

        // With no usable entries, every file under InstallationPath\VersionFileName is removed
        // instead, where that name is given and the folder exists.
        var versionFolder = Path.Combine(Job.InstallationPath, Job.LegacyProductUninstallData.VersionFileName ?? "");
        if (pathsToBeRemoved.Count == 0 && !string.IsNullOrWhiteSpace(Job.LegacyProductUninstallData.VersionFileName) && Directory.Exists(versionFolder))
        {
            // Fall back to uninstall whole product folder
            pathsToBeRemoved = Directory.GetFiles(versionFolder, "*.*", SearchOption.AllDirectories).ToList();
        }


        // Makes every entry relative, including the full paths from the fallback, so the Path.Join
        // below rebuilds each one the same way. For example, C:\P\Docs\a.pdf becomes \Docs\a.pdf,
        // and Path.Join with C:\P gives C:\P\Docs\a.pdf again.
        pathsToBeRemoved = pathsToBeRemoved.Select(f => f.Replace(Job.InstallationPath, "")).ToList();

        foreach (var path in pathsToBeRemoved)
        {
            try
            {
                var fullPath = Path.Join(Job.InstallationPath, path);
                // Skips any entry that resolves to InstallationPath itself or outside it, for
                // example one climbing out with ..\ segments.
                if (!IsInsideFolder(Job.InstallationPath, fullPath))
                {
                    continue;
                }

                Console.WriteLine("Deleting " + fullPath);
                // An entry may name a folder, removed with its contents, or a file; both checks
                // run so either kind is handled.
                if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, true);
                }

                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch (Exception e)
            {
            }
        }

        try
        {
            // Removes the marker version_<slug>.txt from the installation folder; any error here
            // is ignored.
            File.Delete(Path.Combine(Job.InstallationPath, "version_" + Job.Slug + ".txt"));
        }
        catch (Exception e)
        {
        }

        foreach (var s in startMenuShortcuts)
        {
            DeleteShortcut(s);
        }
    }

    /// <summary>
    /// Deletes Programs\&lt;path&gt;.lnk under the current user's start menu; a failure is logged
    /// and not rethrown.
    /// </summary>
    private void DeleteShortcut(string path)
    {
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs",
            path + ".lnk"
        );

        try
        {
            File.Delete(shortcutPath);
        }
        catch (Exception e)
        {
            Console.WriteLine("Couldn't remove shortcut " + path);
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// An unknown platform slug does nothing.
    /// </summary>
    private async Task LegacyUninstall()
    {
        Console.WriteLine("Executing Uninstall Job - Legacy");
        // Each platform method does its file work inside Task.Run, and awaiting it here is what
        // Execute's Wait blocks on.
        switch (Job.PlatformSlug)
        {
            case "xp":
                await UninstallXp();
                break;
            case "msfs":
            case "msfs24":
                await UninstallMsfs();
                break;
            case "esp":
                await UninstallEsp();
                break;
            case "afs":
                await UninstallAfs();
                break;
            case "twrsim":
                await UninstallTwrsim();
                break;
        }
    }

    /// <summary>
    /// Deletes Airports\&lt;VersionFileName&gt; when a name is given, then every custom uninstall
    /// path, all relative to the simulator root.
    /// </summary>
    private async Task UninstallTwrsim()
    {
        await Task.Run(() =>
        {
            if (!string.IsNullOrWhiteSpace(Job.LegacyProductUninstallData.VersionFileName))
            {
                var versionPath = Path.Combine("Airports", Job.LegacyProductUninstallData.VersionFileName);
                DeletePathFromSimRoot(versionPath);
            }

            var customUninstallPaths = GetCustomUninstallPaths();
            foreach (var customUninstallPath in customUninstallPaths)
            {
                DeletePathFromSimRoot(customUninstallPath);
            }
        });
    }

    /// <summary>
    /// Same steps as UninstallTwrsim, with the version folder under Community.
    /// </summary>
    private async Task UninstallMsfs()
    {
        await Task.Run(() =>
        {
            if (!string.IsNullOrWhiteSpace(Job.LegacyProductUninstallData.VersionFileName))
            {
                var versionPath = Path.Combine("Community", Job.LegacyProductUninstallData.VersionFileName);
                DeletePathFromSimRoot(versionPath);
            }

            var customUninstallPaths = GetCustomUninstallPaths();
            foreach (var customUninstallPath in customUninstallPaths)
            {
                DeletePathFromSimRoot(customUninstallPath);
            }
        });
    }

    /// <summary>
    /// Same steps as UninstallTwrsim with the version folder under Custom Scenery. After that, a
    /// migration uninstall relinks library folders into Custom Scenery, and scenery_packs.ini is
    /// then written when automatic layering is on.
    /// </summary>
    private async Task UninstallXp()
    {
        await Task.Run(() =>
        {
            if (!string.IsNullOrWhiteSpace(Job.LegacyProductUninstallData.VersionFileName))
            {
                var versionPath = Path.Combine("Custom Scenery", Job.LegacyProductUninstallData.VersionFileName);
                DeletePathFromSimRoot(versionPath);
            }

            var customUninstallPaths = GetCustomUninstallPaths();
            foreach (var customUninstallPath in customUninstallPaths)
            {
                DeletePathFromSimRoot(customUninstallPath);
            }

            // Runs before scenery packs are saved so the recreated links already exist when the
            // file is written.
            if (Job.IsMigrationUninstall)
            {
                RecreateSymlinksXP();
            }

            var sceneryPacks = new XPlaneSceneryPacks(Job.Simulator.Path);

            if (Job.Configuration.XP.EnableAutomaticLayering)
            {
                sceneryPacks.SaveSceneryPacks();
            }
            else
            {
                ConsoleHelper.Info("Skipping writing to scenery_packs.ini: user disabled automatic layering");
            }
        });
    }

    private async Task UninstallAfs()
    {
        await Task.Run(() =>
        {
            // Without a version file name there is no product folder, so nothing is deleted; the
            // scenery folder itself, which holds other products, is never removed.
            if (string.IsNullOrWhiteSpace(Job.LegacyProductUninstallData.VersionFileName))
            {
                return;
            }

            // Only the product's own folder, scenery\<VersionFileName>, is removed recursively,
            // and only when it resolves strictly inside InstallationPath.
            var scenery = Path.Combine(Job.InstallationPath, "scenery", Job.LegacyProductUninstallData.VersionFileName);
            if (IsInsideFolder(Job.InstallationPath, scenery) && Directory.Exists(scenery))
            {
                Directory.Delete(scenery, true);
            }
        });
    }

    /// <summary>
    /// Gathers every path the legacy data points at, all relative to the simulator root. That
    /// covers folders read from scenery library files and the central config, the library files
    /// themselves, manuals, custom uninstall entries, the version file, the central config and the
    /// configure script. The scenery configuration rebuild runs after the delete task has finished.
    /// </summary>
    public async Task UninstallEsp()
    {
        await Task.Run(() =>
        {
            // ToList builds every list before the first delete, so the library files and central
            // config read by GetDirectoriesFromSceneryLibrary still exist when read, even though
            // this same list later deletes them. Blank entries are dropped here.
            var pathsToUninstall = new List<string>()
                .Concat(GetDirectoriesFromSceneryLibrary())
                .Concat(GetSceneryLibraryFiles())
                .Concat(GetManualFiles())
                .Concat(GetCustomUninstallPaths())
                .Concat(GetVersionFile())
                .Concat(GetCentralConfigFile())
                .Concat(GetConfigurationFile())
                .Where(q => !string.IsNullOrWhiteSpace(q))
                .ToList();

            foreach (var path in pathsToUninstall)
            {
                DeletePathFromSimRoot(path);
            }
        });

        try
        {
            ISceneryConfiguration sceneryConfiguration = new SceneryConfiguration(Job.Simulator, Job.Libraries);
            sceneryConfiguration.Rebuild();
            sceneryConfiguration.Save(true);
        }
        catch (Exception e)
        {
            ConsoleHelper.Error("Failed to update scenery configuration.");
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// Returns at most one path, &lt;VersionFileName&gt;.txt in the Versions folder under User
    /// Documents, or an empty list when no name is given.
    /// </summary>
    private List<string> GetVersionFile()
    {
        if (string.IsNullOrEmpty(Job.LegacyProductUninstallData.VersionFileName))
        {
            return new List<string>();
        }

        return new List<string>
        {
            Path.Combine("ORBX", "User Documents", "Versions", Job.LegacyProductUninstallData.VersionFileName + ".txt")
        };
    }

    /// <summary>
    /// The central config is &lt;slug&gt;-config.json in the Config folder, the same file
    /// GetDirectoriesFromSceneryLibrary reads before it is deleted.
    /// </summary>
    private List<string> GetCentralConfigFile()
    {
        if (string.IsNullOrEmpty(Job.Slug))
        {
            return new List<string>();
        }

        return new List<string>
        {
            Path.Combine("ORBX", "Config", Job.Slug + "-config.json")
        };
    }

    /// <summary>
    /// The configure script is looked for in the same Scripts folder as the scenery library files.
    /// </summary>
    private List<string> GetConfigurationFile()
    {
        if (string.IsNullOrEmpty(Job.LegacyProductUninstallData.ConfigureFile))
        {
            return new List<string>();
        }

        return new List<string> { Path.Combine("ORBX", "Scripts", Job.LegacyProductUninstallData.ConfigureFile) };
    }

    /// <summary>
    /// Expands the uninstall entries into paths relative to Simulator.Path. A d: entry loses its
    /// prefix, a * in the last segment is matched against that folder's files, and other entries
    /// pass unchanged. The final Replace strips the simulator path from every result so
    /// DeletePathFromSimRoot can rejoin it.
    /// </summary>
    private List<string> GetCustomUninstallPaths()
    {
        var pathsToUninstall = new List<string>();
        foreach (var path in Job.LegacyProductUninstallData.UninstallMiscFiles)
        {
            string filePath;
            if (path.StartsWith("d:"))
            {
                filePath = path.Substring(2);
            }
            else
            {
                if (path.Contains("*"))
                {
                    var target = Path.Join(Job.Simulator.Path, path);
                    var pattern = Path.GetFileName(target);
                    var targetDirectory = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetDirectory))
                    {
                        continue;
                    }
                    var matchingFiles = Directory.GetFiles(targetDirectory, pattern).ToList();
                    matchingFiles = matchingFiles.Select(f => f.Replace(Job.Simulator.Path, "")).ToList();

                    pathsToUninstall.AddRange(matchingFiles);
                    continue;
                }

                filePath = path;
            }

            pathsToUninstall.Add(filePath);
        }

        return pathsToUninstall.Select(f => f.Replace(Job.Simulator.Path, "")).ToList();
    }

    /// <summary>
    /// Maps each scenery library file name to its place under the Scripts folder, relative to the
    /// simulator root, so the file itself is deleted.
    /// </summary>
    private List<string> GetSceneryLibraryFiles()
    {
        var pathsToUninstall = new List<string>();
        foreach (var configFile in Job.LegacyProductUninstallData.ScenerylibFiles)
        {
            var uninstallPath = Path.Combine("Orbx", "Scripts", configFile);
            pathsToUninstall.Add(uninstallPath);
        }

        return pathsToUninstall;
    }

    /// <summary>
    /// Maps each manual name to its place under User Documents, relative to the simulator root.
    /// </summary>
    private List<string> GetManualFiles()
    {
        var pathsToUninstall = new List<string>();
        foreach (var configFile in Job.LegacyProductUninstallData.ManualFiles)
        {
            var uninstallPath = Path.Combine("Orbx", "User Documents", configFile);
            pathsToUninstall.Add(uninstallPath);
        }

        return pathsToUninstall;
    }


    /// <summary>
    /// Retrieves paths from an LL config file. 
    /// </summary>
    private List<string> GetDirectoriesFromSceneryLibrary()
    {
        // Collects folder paths from two sources: the local= lines of each scenery library file
        // that exists, and the Path of every entry in the product's central config JSON. A config
        // that fails to read or parse adds nothing. Repeats are removed by Distinct, which
        // compares case-sensitively.
        var paths = new List<string>();
        foreach (var configFile in Job.LegacyProductUninstallData.ScenerylibFiles)
        {
            var filePath = Path.Combine(Job.Simulator.Path, "Orbx", "Scripts", configFile);

            if (File.Exists(filePath))
            {
                var result = ProcessSceneryLibraryFile(File.ReadLines(filePath));
                paths.AddRange(result);
            }
        }


        var centralFilePath = Path.Combine(Job.Simulator.Path, "ORBX", "Config", Job.Slug + "-config.json");
        if (File.Exists(centralFilePath))
        {
            try
            {
                var centralFile = File.ReadAllText(centralFilePath);
                var productConfig = JsonConverter.DeserializNative<ProductConfigurationFile>(centralFile);
                paths.AddRange(productConfig.Entries.Select(q => q.Path));
            }
            catch (Exception e)
            {
            }
        }


        return paths.Distinct().ToList();
    }


    /// <summary>
    /// Keeps lines starting with "local" in any case, cuts the first six characters and trims
    /// backslashes at both ends: "local=Scenery\Area\" gives "Scenery\Area".
    /// </summary>
    private List<string> ProcessSceneryLibraryFile(IEnumerable<string> content)
    {
        var libFiles = new List<string>();
        foreach (var line in content)
        {
            if (line.ToLower().StartsWith("local"))
            {
                libFiles.Add(line["local=".Length..].Trim('\\'));
            }
        }

        return libFiles;
    }

    /// <summary>
    /// Deletes one path relative to Simulator.Path, as a folder with its contents or as a file.
    /// Blank paths, paths resolving to the root itself or outside it, and any IO error are ignored
    /// silently.
    /// </summary>
    private void DeletePathFromSimRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            var fullPath = Path.Join(Job.Simulator.Path, path);
            if (!IsInsideFolder(Job.Simulator.Path, fullPath))
            {
                return;
            }

            if (Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, true);
            }

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tells whether path resolves strictly below basePath. Both are made absolute, and the root
    /// gets a trailing separator so C:\Sim\ does not match C:\SimOther. Case is ignored only on
    /// Windows. The root itself fails the length check, since C:\Sim\ equals the root's length, and
    /// an empty basePath means the current directory.
    /// </summary>
    private static bool IsInsideFolder(string basePath, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }

        var target = Path.GetFullPath(path);
        var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return target.Length > root.Length && target.StartsWith(root, comparison);
    }

    /// <summary>
    /// For every library folder that exists, walks two levels down and links each second-level
    /// folder into Simulator.Path under its own name. An existing entry of that name is deleted
    /// non-recursively first, which only succeeds for a link or an empty folder; if that fails the
    /// folder is skipped rather than overwritten.
    /// </summary>
    public void RecreateSymlinksMsfs()
    {
        var existingLibs = Job.Libraries.Where(q => Directory.Exists(q)).ToList();
        var path = Job.Simulator.Path;
        var communityFolder = Path.Combine(path);

        var communityFolders = existingLibs
            .SelectMany(l => Directory.GetDirectories(l))
            .SelectMany(path => Directory.GetDirectories(path));

        foreach (var communityFolderToSymlink in communityFolders)
        {
            var communityFolderName = Path.GetFileName(communityFolderToSymlink);
            var communityFolderPath = Path.Join(communityFolder, communityFolderName);
            if (Directory.Exists(communityFolderPath))
            {
                try
                {
                    Directory.Delete(communityFolderPath);
                    Program.Verbose("Deleted existing symlink " + communityFolderPath);
                }
                catch (Exception ex)
                {
                    Program.Verbose("Couldn:w't delete " + communityFolderPath + ", it probably isn't a symlink.");
                    continue;
                }
            }

            Program.Verbose("Creating symlink to " + communityFolderToSymlink);

            try
            {
                ConsoleHelper.Info("Creating symlink " + communityFolderPath + " - " + communityFolderToSymlink);
                SymLink.Create(communityFolderPath, communityFolderToSymlink);
            }
            catch (Exception e)
            {
                ConsoleHelper.Error($"Couldn't create symlink ({communityFolderPath}, {communityFolderToSymlink})");
                Console.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// For each existing library, checks each immediate subfolder for a Custom Scenery folder and
    /// links every folder inside it into the simulator's Custom Scenery under the same name. For
    /// example, Lib\ProductA\Custom Scenery\Area1 becomes Simulator.Path\Custom Scenery\Area1.
    /// Subfolders without Custom Scenery are logged and skipped.
    /// </summary>
    public void RecreateSymlinksXP()
    {
        var existingLibs = Job.Libraries.Where(q => Directory.Exists(q)).ToList();
        var xpCustomScenery = Path.Combine(Job.Simulator.Path, "Custom Scenery");

        foreach (var library in existingLibs)
        {
            var subs = Directory.GetDirectories(library);
            foreach (var sub in subs)
            {
                var customSceneryPath = Path.Join(sub, "Custom Scenery");
                if (!Directory.Exists(customSceneryPath))
                {
                    ConsoleHelper.Error($"Custom Scenery is missing ({customSceneryPath})");
                    continue;
                }

                var customSceneryFolders = Directory.GetDirectories(customSceneryPath);
                foreach (var customSceneryFolder in customSceneryFolders)
                {
                    var customSceneryFolderName = Path.GetFileName(customSceneryFolder);
                    var symlinkTargetPath = Path.Join(xpCustomScenery, customSceneryFolderName);
                    // An existing entry is removed non-recursively, so only a link or empty folder
                    // is replaced; a real folder makes the delete throw and this entry is skipped.
                    if (Directory.Exists(symlinkTargetPath))
                    {
                        try
                        {
                            Directory.Delete(symlinkTargetPath);
                            Program.Verbose("Deleted existing symlink " + symlinkTargetPath);
                        }
                        catch (Exception ex)
                        {
                            Program.Verbose("Couldn't delete " + symlinkTargetPath + ", it probably isn't a symlink.");
                            continue;
                        }
                    }

                    Program.Verbose("Creating symlink to " + customSceneryFolder);

                    // A failed link is logged and the loop moves on to the next folder.
                    try
                    {
                        ConsoleHelper.Info("Creating symlink $" + symlinkTargetPath + " - $" + customSceneryFolder);
                        SymLink.Create(symlinkTargetPath, customSceneryFolder);
                    }
                    catch (Exception e)
                    {
                        ConsoleHelper.Error($"Couldn't create symlink ({symlinkTargetPath}, {customSceneryFolder})");
                        Console.WriteLine(e);
                    }
                }
            }
        }
    }
}
