/*
 * Creates a Start Menu shortcut to ChasePlane.exe in the install folder by writing a small
 * VBScript to the temp folder and running it with cscript; uninstall deletes that shortcut. At
 * each step, failures are printed and end the action without throwing.
 */
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace Saturn.Jobs.Install.CustomActions;

[ProductSelector(Slug = "p42-chaseplane", InstallStage = InstallStage.PostInstall, UninstallStage = InstallStage.PreInstall)]
internal class ChasePlaneShortcut : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        var targetBinaryPath = Path.Combine(job.TargetPath, "ChasePlane.exe");

        var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "ChasePlane.lnk");


        var shortcutScript = "Set Shell = CreateObject(\"WScript.Shell\")" + Environment.NewLine;
        shortcutScript += "Set link = Shell.CreateShortcut(\"" + shortcutPath + "\")" + Environment.NewLine;
        shortcutScript += "link.TargetPath = \"" + targetBinaryPath + "\"" + Environment.NewLine;
        shortcutScript += "link.Save";
        // The file name is per product under %TEMP%\Talmevik, e.g.
        // talmevik-make-shortcut-p42-chaseplane.vbs.
        var shortcutScriptPath = Path.Combine(Path.GetTempPath(), "Talmevik",
            $"talmevik-make-shortcut-{job.Product.Slug}.vbs");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutScriptPath));
            File.WriteAllText(shortcutScriptPath, shortcutScript);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return;
        }
        
        var filename = "cscript";
        var arguments = $"\"{shortcutScriptPath}\"";

        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = filename,
            Arguments = arguments,
            WorkingDirectory = job.TargetPath
        };

        ConsoleHelper.Info($"Creating shortcut {shortcutPath} for {targetBinaryPath}");
        try
        {
            process.Start();
            // Waiting keeps the script from being deleted while cscript still runs it; the exit
            // code is not checked.
            process.WaitForExit();
            // The script is only deleted on this path; if Start throws, it stays in the temp
            // folder.
            File.Delete(shortcutScriptPath);
        } catch (Exception ex)
        {
            Console.WriteLine(ex);
            return;
        }
    }

    public void OnUninstall(Uninstall.UninstallJob job)
    {
        // This must match the path built in OnInstall, or the shortcut is not found.
        var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "ChasePlane.lnk");

        try
        {
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);
        }
        catch (Exception ex)
        {
            // A failed delete only produces a warning and does not stop the uninstall.
            ConsoleHelper.Warning("Unable to remove shortcut.");
        }
    }
}
