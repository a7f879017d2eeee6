using Buildr.Proto.Protocols;
using Saturn.Jobs.Uninstall;
using System.IO;
using System.Linq;

namespace Saturn.Jobs.Install.CustomActions;

[ProductSelector(Slug = "global-buildings", InstallStage = InstallStage.PostInstall, UninstallStage = InstallStage.PreInstall)]
internal class BuildingsHDActions : IInstallAction
{
    public void OnInstall(InstallJob job)
    {
        // This is an installation of the product itself to the library, and not into a simulator. It shouldn't
        // be affected by other installs after this, so skip any action
        if (job.InstallType == Models.InstallType.Library)
            return;

        // Target folders whose files get replaced by the product's key textures.
        var bingTextureDirectory = Path.Combine([job.TargetPath, "Texture"]);
        var bingKeyTexturesPath = Path.Combine([job.TargetPath, "TALMEVIK", "Scripts", "BuildingsHD", "Core", "Texture"]);
        var bingKeyTextureFiles = Directory.GetFiles(bingKeyTexturesPath);

        var sceneryDirectory = Path.Combine([job.TargetPath, "Scenery", "Global"]);
        var sceneryKeyTexturesPath = Path.Combine([job.TargetPath, "TALMEVIK", "Scripts", "BuildingsHD", "Core", "Scenery", "Global"]);
        var sceneryKeyTextureFiles = Directory.GetFiles(sceneryKeyTexturesPath, "*", SearchOption.AllDirectories);

        var checkForProductInstallPath = Path.Combine([job.TargetPath, "TALMEVIK", "Scripts", "BuildingsHD", "Backup", "Texture"]);
        if (!Directory.Exists(checkForProductInstallPath))
            Directory.CreateDirectory(checkForProductInstallPath);

        // Backups are taken only while the texture backup folder is empty and the scenery backup
        // folder is not there yet, so reinstalls never overwrite the first, unmodified originals
        // with product files, even where the simulator had none of the key textures.
        var backupProductInstall = Path.Combine([job.TargetPath, "TALMEVIK", "Scripts", "BuildingsHD", "Backup", "Scenery", "Global"]);
        if (Directory.GetFiles(checkForProductInstallPath).Length == 0 && !Directory.Exists(backupProductInstall))
        {
            foreach (var bing in bingKeyTextureFiles)
            {
                var bingFilename = Path.GetFileName(bing);
                var bingSrc = Path.Combine(bingTextureDirectory, bingFilename);

                if (File.Exists(bingSrc)) 
                    File.Copy(bingSrc, Path.Combine(checkForProductInstallPath, bingFilename), true);
            }

            var backupBingScenery = Path.Combine(backupProductInstall, "Scenery");
            var backupBingTexture = Path.Combine(backupProductInstall, "Texture");
            // Subfolders are created together with the Global folder, which the check above
            // leaves missing here.
            if (!Directory.Exists(backupProductInstall))
            {
                Directory.CreateDirectory(backupProductInstall);
                Directory.CreateDirectory(backupBingScenery);
                Directory.CreateDirectory(backupBingTexture);
            }

            foreach (var scenery in sceneryKeyTextureFiles)
            {
                // Only the immediate parent folder name is kept, so sources are expected exactly
                // one level below Scenery\Global; deeper nesting is flattened.
                var parent = Path.GetDirectoryName(scenery).Split('\\', '/').Last();
                var filename = Path.GetFileName(scenery);
                var sceneryFinalSrc = Path.Combine(sceneryDirectory, parent, filename);

                if (File.Exists(sceneryFinalSrc))
                    File.Copy(Path.Join(sceneryDirectory, parent, filename), Path.Join(backupProductInstall, parent, filename), true);
            }
        }

        // Created after backup so backing up sees only originals; CreateDirectory is a no-op if
        // present.
        Directory.CreateDirectory(bingTextureDirectory);
        Directory.CreateDirectory(sceneryDirectory);

        foreach (var bing  in bingKeyTextureFiles)
            File.Copy(bing, Path.Join(bingTextureDirectory, Path.GetFileName(bing)), true);

        foreach (var scenery in sceneryKeyTextureFiles)
        { 
            var parent = Path.GetDirectoryName(scenery).Split('\\', '/').Last();
            var filename = Path.GetFileName(scenery);
            // The <parent> folder under Scenery\Global must already exist or the copy throws.
            File.Copy(scenery, Path.Combine(sceneryDirectory, parent, filename), true);
        }
	}

    public void OnUninstall(UninstallJob job)
    {
        // This is an installation of the product itself to the library, and not into a simulator. It shouldn't
        // be affected by other installs after this, so skip any action
        if (job.InstallType == Models.InstallType.Library)
            return;

        var target = job.InstallationPath;

        // Restoring copies backup files back relative to the Backup root, e.g.
        // Backup\Texture\x.dds goes to <install>\Texture\x.dds.
        var backupPath = Path.Combine([job.InstallationPath, "TALMEVIK", "Scripts", "BuildingsHD", "Backup"]);
        if (!Directory.Exists(backupPath))
        {
            System.Console.WriteLine("Couldn't restore backup - path doesn't exist.");
            return;
        }

        var files = Directory.GetFiles(backupPath, "*", SearchOption.AllDirectories);
        foreach (var filepath in files)
        {
            // Replace strips the backup root by plain string match, so paths must share exact
            // casing.
            var subpath = filepath.Replace(backupPath, "").TrimStart('\\', '/');
            var targetPath = Path.Combine(target, subpath);
            File.Copy(filepath, targetPath, overwrite: true);
        }
    }
}
