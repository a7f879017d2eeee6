/*
 * Runs after protected content is installed. It unpacks two archives from the install target, one
 * into an "Addon Manager" folder under Program Files (x86) and one into the user's Documents
 * folder. Then it runs the bundled FontReg tool and adds a Start Menu shortcut to the extracted
 * AddonManager.exe by writing a VBScript and running it with cscript. Uninstall removes that
 * shortcut and the Program Files folder, but leaves the Documents content in place. Font, shortcut
 * and uninstall failures are only logged, while a failure to open or write an archive propagates
 * to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Talmevik.Utilities;

namespace Saturn.Jobs.Install.CustomActions
{
    /// <summary>
    /// Install and uninstall both run at the same post-content stage.
    /// </summary>
    [ProductSelector(Slug = "tfdi-717", InstallStage = Buildr.Proto.Protocols.InstallStage.PostProtectedPostContent, UninstallStage = Buildr.Proto.Protocols.InstallStage.PostProtectedPostContent)]
    internal class TfdiActions : IInstallAction
    {
        public void OnInstall(InstallJob job)
        {
            // Install the addon manager.
            // It is copied directly into Program Files (x86) here.
            var path = Path.Combine(job.TargetPath, "TALMEVIK", "Partners", "TFDi Design", "AddonManager.tmp.c4");
            var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TFDi Design", "Addon Manager");
            // Existing files at the destination are overwritten entry by entry; files not in the
            // archive are left alone.
            ExtractZip(path, dest);

            // Install a special zip for the Documents directory
            var docsPath = Path.Combine(job.TargetPath, "TALMEVIK", "Partners", "TFDi Design", "Documents.tmp.c4");
            // Path.Combine with a single argument returns it unchanged, so archive entries land
            // relative to the Documents root.
            var docsDest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            ExtractZip(docsPath, docsDest);

            // Register fonts

            using var p = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(job.TargetPath, "TALMEVIK", "Partners", "TFDi Design", "Fonts", "FontReg.exe"),
                    Arguments = "/copy",
                    WorkingDirectory = Path.Combine(job.TargetPath, "TALMEVIK", "Partners", "TFDi Design", "Fonts"),
                }
            };
            Console.WriteLine("Running FontReg");
            try
            {
                p.Start();
                // Blocks until FontReg exits, so the shortcut is only made afterwards; the exit
                // code is not checked.
                p.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to register fonts.");
                Console.WriteLine(e);
            }

            // Assumes the addon archive holds AddonManager.exe at its root, since it is looked up
            // directly under dest.
            var exe = Path.Combine(dest, "AddonManager.exe");
            var shortcutPath = "TFDi Design Addon Manager";

            MakeShortcut(exe, shortcutPath);
        }

        private void MakeShortcut(string exe, string shortcutPath)
        {
            // StartMenu is the per-user Start Menu, so the shortcut is made for the current user
            // only.
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", shortcutPath + ".lnk");
            var script =
                "Set Shell = CreateObject(\"WScript.Shell\")" + Environment.NewLine +
                "Set link = Shell.CreateShortcut(\"" + lnk + "\")" + Environment.NewLine +
                "link.TargetPath = \"" + exe + "\"" + Environment.NewLine +
                "link.Save";

            var progScript = Path.Combine(Path.GetTempPath(), "Talmevik", "talmevik-make-shortcut-tfdi.vbs");

            // If writing the script fails, the error is only logged and cscript is still launched
            // below.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                Directory.CreateDirectory(Path.GetDirectoryName(progScript));
                File.WriteAllText(progScript, script);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            var process = "cscript";
            var arguments = "\"" + progScript + "\"";

            using (var p = new Process { StartInfo = new ProcessStartInfo { FileName = process, Arguments = arguments } })
            {
                ConsoleHelper.Info("Creating shortcut " + lnk + " for " + exe);
                try
                {
                    p.Start();
                    p.WaitForExit();
                    // The temporary script is deleted only when cscript starts and finishes
                    // without throwing.
                    File.Delete(progScript);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        private void ExtractZip(string zipPath, string dest)
        {
            // The trailing separator keeps the prefix check below exact: without it, a root of
            // "...\Addon Manager" would also accept "...\Addon Manager2\x.dll".
            var destRoot = Path.GetFullPath(dest);
            if (!destRoot.EndsWith(Path.DirectorySeparatorChar))
            {
                destRoot += Path.DirectorySeparatorChar;
            }
            using (FileStream zipToOpen = File.OpenRead(zipPath))
            using (ZipFile archive = new ZipFile(zipToOpen))
            {
                foreach (ZipEntry entry in archive)
                {
                    // The stream is fetched before the file check, so directory entries open one
                    // too but never read it.
                    Stream zStream = archive.GetInputStream(entry);
                    // Directory entries are skipped, and folders are created from each file's
                    // parent path instead.
                    if (entry.IsFile)
                    {
                        var path = Path.GetFullPath(Path.Combine(destRoot, entry.Name));
                        // Rejects entries whose resolved path leaves destRoot, for example a name
                        // such as "..\x.dll" that resolves one level above dest.
                        if (!path.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            ConsoleHelper.Error("Skipping entry outside of " + dest + ": " + entry.Name);
                            continue;
                        }
                        var dir = Path.GetDirectoryName(path);
                        try
                        {
                            // A failure here is logged, and the FileStream open below will then
                            // throw and stop extraction.
                            Directory.CreateDirectory(dir);
                        }
                        catch (Exception e)
                        {
                            ConsoleHelper.Error("Unable to create directory " + dir);
                            Console.WriteLine(e);
                        }
                        // Note: this will over-write, if required
                        using (var entryFileStream = new FileStream(path, FileMode.OpenOrCreate)) {
                            // Have to overwrite...
                            entryFileStream.SetLength(0);
                            zStream.CopyTo(entryFileStream);
                        }
                    }
                }
            }
        }

        public void OnUninstall(Uninstall.UninstallJob job)
        {
            var programFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TFDi Design", "Addon Manager");
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "TFDi Design Addon Manager.lnk");
            try
            {
                File.Delete(lnk);
                // Recursive delete; it is skipped if the shortcut delete throws, and it throws if
                // the folder is already gone.
                Directory.Delete(programFilesPath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
