/*
 * Registers the installed target folder as a Prepar3D add-on package by running the simulator's
 * executable with a configure command, on Windows only. The attribute schedules it for the
 * pack-cleanup install stage with uninstall disabled, and OnUninstall does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using Saturn.Jobs.Uninstall;

namespace Saturn.Jobs.Install.CustomActions;

[ProductSelector(
    Name = "REGISTER_A2A_ADDON",
    InstallStage = InstallStage.PackCleanup,
    UninstallStage = InstallStage.Disabled)]
internal class A2AActions : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var prepar3dExe = Path.Combine(job.Simulator.Path, "Prepar3D.exe");
            // The whole configure string goes into ArgumentList as one element, so the process
            // gets it as one argument even though it contains spaces and commas.
            var configure = "-Configure: Category=Add-on Package, Operation=Add, Title=A2A P3D Add-Ons, Path=" +
                            job.TargetPath;

            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = prepar3dExe,
                    ArgumentList = { configure },
                    WorkingDirectory = job.Simulator.Path
                }
            };
            ConsoleHelper.Info("Adding add-on " + job.TargetPath + " to " + job.Simulator.Path);
            // The call blocks until Prepar3D exits, and a failure to start is only printed, so the
            // install carries on either way.
            try
            {
                proc.Start();
                proc.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }

    public void OnUninstall(UninstallJob job)
    {
    }
}
