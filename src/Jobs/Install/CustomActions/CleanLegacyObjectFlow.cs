/*
 * After install on Windows, deletes the legacy ObjectFlow 2 add-on folder under Documents\Prepar3D
 * v4 Add-ons; other platforms and uninstall do nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Buildr.Proto.Protocols;
using Saturn.Models;

namespace Saturn.Jobs.Install.CustomActions;

[ProductSelector(Name = "CLEAN_LEGACY_OF2", InstallStage = InstallStage.PostInstall, UninstallStage = InstallStage.PostInstall)]
internal class CleanLegacyObjectFlow : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;
        
        var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Prepar3D v4 Add-ons", "Talmevik ObjectFlow 2");

        try
        {
            // The delete is recursive. A missing folder throws DirectoryNotFoundException, which,
            // like any other failure, is only reported verbosely.
            Directory.Delete(legacyPath, true);
        }
        catch (Exception ex)
        {
            Program.Verbose("Couldn't delete legacy ObjectFlow 2 add-on.");
        }
    }

    public void OnUninstall(Uninstall.UninstallJob job)
    {
        
    }
}
