/*
 * Runs UninstallJobRunner for each install type against temp simulator and library folders and
 * checks what is removed and what survives. Job fixes the slug prod, installed in lib/prod, with a
 * simulator whose Base is the platform slug. Library uninstalls remove the links the product
 * placed in the simulator. Legacy and Custom uninstalls work from LegacyProductUninstallData: its
 * version folder name and misc entries, where d: entries remove a path, s: entries remove a Start
 * menu shortcut with .lnk added, and wildcards match files. A Simulator uninstall restores files
 * the product disabled.
 */
using Saturn.Jobs.Uninstall;
using Saturn.Messages.Core;
using Saturn.Models;

namespace Saturn.Tests;

public class UninstallJobTests
{
    private static bool Uninstall(UninstallJob job) => TestSupport.Run<UninstallResponseMessage>(new UninstallJobRunner(job)).Status;

    /// <summary>
    /// Abbreviation defaults to the platform slug. AFS and ESP tests override it to pick a
    /// particular simulator.
    /// </summary>
    private static UninstallJob Job(TempDir dir, string platform, InstallType type, string abbreviation = null) => new()
    {
        ID = 3, Slug = "prod", PlatformSlug = platform, InstallType = type, InstallationPath = dir.Dir("lib/prod"),
        Simulator = new Simulator { Path = dir.Dir("sim"), Abbreviation = abbreviation ?? platform, Base = platform }
    };

    [Fact]
    public void LibraryUninstallRemovesCommunityLinksAndTheProductFolder()
    {
        using var dir = new TempDir();
        var job = Job(dir, "msfs", InstallType.Library);
        dir.Write("lib/prod/Community/pack/layout.json");
        dir.Write("sim/Community/own/layout.json");
        // The pack link points into the product, while own is a real folder that belongs to the
        // simulator.
        Directory.CreateSymbolicLink(dir.Path("sim/Community/pack"), dir.Path("lib/prod/Community/pack"));

        Assert.True(Uninstall(job));

        Assert.False(Directory.Exists(dir.Path("sim/Community/pack")));
        Assert.False(Directory.Exists(job.InstallationPath));
        // The link and the product folder both go, and the simulator's own folder is untouched.
        Assert.True(File.Exists(dir.Path("sim/Community/own/layout.json")));
    }

    [Fact]
    public void LibraryUninstallRemovesCustomSceneryLinksAndRewritesSceneryPacks()
    {
        using var dir = new TempDir();
        var job = Job(dir, "xp", InstallType.Library);
        dir.Write("lib/prod/Custom Scenery/packA/earth.dsf");
        dir.Dir("sim/Custom Scenery/other");
        Directory.CreateSymbolicLink(dir.Path("sim/Custom Scenery/packA"), dir.Path("lib/prod/Custom Scenery/packA"));
        dir.Dir("sim/Custom Scenery/newer");
        dir.Write("sim/Custom Scenery/scenery_packs.ini", "I\n1000 Version\nSCENERY\n\nSCENERY_PACK Custom Scenery/packA/\n" +
            "SCENERY_PACK *GLOBAL_AIRPORTS*\nSCENERY_PACK_DISABLED Custom Scenery/other/\n");

        Assert.True(Uninstall(job));

        Assert.False(Directory.Exists(dir.Path("sim/Custom Scenery/packA")));
        // The packA line is dropped, the existing lines keep their order and state, and the
        // unlisted newer folder is appended enabled.
        Assert.Equal(new[] { "I", "1000 Version", "SCENERY", "", "SCENERY_PACK *GLOBAL_AIRPORTS*",
                "SCENERY_PACK_DISABLED Custom Scenery/other/", "SCENERY_PACK Custom Scenery/newer/" },
            File.ReadAllLines(dir.Path("sim/Custom Scenery/scenery_packs.ini")));
    }

    [Theory]
    [InlineData("xp", "Custom Scenery")]
    [InlineData("msfs", "Community")]
    [InlineData("twrsim", "Airports")]
    public void LegacyUninstallRemovesTheVersionFolderAndMiscPathsBeforeComplete(string platform, string folder)
    {
        using var dir = new TempDir();
        var job = Job(dir, platform, InstallType.Legacy);
        job.LegacyProductUninstallData.VersionFileName = "prod-v1";
        job.LegacyProductUninstallData.UninstallMiscFiles = ["d:extra/tool.dll", "logs/*.log"];
        dir.Write($"sim/{folder}/prod-v1/file.bin");
        dir.Write("sim/extra/tool.dll");
        dir.Write("sim/logs/a.log");
        dir.Write("sim/logs/keep.txt");
        // sim/.. resolves to the root, so the d:../outside.txt entry points beside the simulator
        // folder, and the test expects it to be left in place.
        dir.Write("sim/../outside.txt");
        job.LegacyProductUninstallData.UninstallMiscFiles.Add("d:../outside.txt");

        Assert.True(Uninstall(job));

        Assert.False(Directory.Exists(dir.Path($"sim/{folder}/prod-v1")));
        Assert.False(File.Exists(dir.Path("sim/extra/tool.dll")));
        Assert.False(File.Exists(dir.Path("sim/logs/a.log")));
        Assert.True(File.Exists(dir.Path("sim/logs/keep.txt")));
        Assert.True(File.Exists(dir.Path("outside.txt")));
    }

    [Fact]
    public void LegacyAfsUninstallRemovesTheSceneryFolderOfTheInstallation()
    {
        using var dir = new TempDir();
        // For afs the version folder is looked up under the installation's scenery folder, not the
        // simulator's.
        var job = Job(dir, "afs", InstallType.Legacy, "afs2");
        job.LegacyProductUninstallData.VersionFileName = "prod-v1";
        dir.Write("lib/prod/scenery/prod-v1/a.tmb");
        dir.Write("lib/prod/scenery/other/b.tmb");

        Assert.True(Uninstall(job));

        Assert.False(Directory.Exists(dir.Path("lib/prod/scenery/prod-v1")));
        Assert.True(File.Exists(dir.Path("lib/prod/scenery/other/b.tmb")));
    }

    [Theory]
    [InlineData("")]
    [InlineData(null)]
    public void LegacyAfsUninstallWithoutAVersionNameKeepsTheSceneryFolder(string versionName)
    {
        using var dir = new TempDir();
        var job = Job(dir, "afs", InstallType.Legacy, "afs2");
        // An empty or null version name must not resolve to the scenery folder itself, so the
        // sibling folder survives.
        job.LegacyProductUninstallData.VersionFileName = versionName;
        dir.Write("lib/prod/scenery/other/b.tmb");

        Assert.True(Uninstall(job));

        Assert.True(File.Exists(dir.Path("lib/prod/scenery/other/b.tmb")));
    }

    [Fact]
    public void LegacyEspUninstallRemovesItsFilesAndRebuildsSceneryCfgAndObjectFlow()
    {
        using var dir = new TempDir();
        var job = Job(dir, "esp", InstallType.Legacy, "p3dv5");
        var data = job.LegacyProductUninstallData;
        data.VersionFileName = "prod-v1";
        data.ScenerylibFiles = ["prod.cfg"];
        data.ManualFiles = ["prod.pdf"];
        data.ConfigureFile = "ObjectFlow/prod.xml";
        // The scenery library file is read from the Scripts folder, and each local= line names an
        // area folder to delete.
        dir.Write("sim/Orbx/Scripts/prod.cfg", "[Area.1]\nlocal=Areas/Prod\n");
        dir.Write("sim/Areas/Prod/scenery/a.bgl");
        dir.Write("sim/Areas/Kept/scenery/b.bgl");
        dir.Write("sim/Orbx/User Documents/prod.pdf");
        dir.Write("sim/ORBX/User Documents/Versions/prod-v1.txt");
        // The config file named after the slug lists further paths under Entries, and each one is
        // deleted.
        dir.Write("sim/ORBX/Config/prod-config.json", "{\"Entries\":[{\"Path\":\"Effects/prod.fx\"}]}");
        dir.Write("sim/Effects/prod.fx");
        dir.Write("sim/ORBX/Scripts/ObjectFlow/prod.xml");
        dir.Write("sim/ORBX/Scripts/ObjectFlow/other.xml");
        // Area.001 points at the product by relative path; Area.002 points at an absolute path
        // outside the product.
        dir.Write("sim/scenery.cfg", "[General]\nTitle=FS Scenery\n\n[Area.001]\nTitle=Prod\nLocal=Areas\\Prod\nActive=TRUE\n\n" +
            "[Area.002]\nTitle=Kept\nLocal=" + dir.Path("sim/Areas/Kept") + "\nActive=FALSE\n");

        Assert.True(Uninstall(job));

        foreach (var removed in new[] { "Areas/Prod", "Orbx/Scripts/prod.cfg", "Orbx/User Documents/prod.pdf",
                     "ORBX/User Documents/Versions/prod-v1.txt", "ORBX/Config/prod-config.json", "Effects/prod.fx", "ORBX/Scripts/ObjectFlow/prod.xml" })
            Assert.False(Path.Exists(dir.Path("sim", removed)), removed);
        // The product area is removed and Kept is renumbered to Area.001, keeping the three-digit
        // padding, its absolute Local and Active=FALSE.
        Assert.Equal(new[] { "[General]", "Title=FS Scenery", "", "[Area.001]", "Title=Kept", "Local=" + dir.Path("sim/Areas/Kept"), "Active=FALSE" },
            File.ReadAllLines(dir.Path("sim/scenery.cfg")));
        // objectflow.cfg is rebuilt from the xml files left in the ObjectFlow folder.
        Assert.Equal(new[] { "other.xml" }, File.ReadAllLines(dir.Path("sim/ORBX/Scripts/ObjectFlow/objectflow.cfg")));
    }

    [Fact]
    public void CustomUninstallHandlesLiteralShortcutAndWildcardEntries()
    {
        using var dir = new TempDir();
        var job = Job(dir, "xp", InstallType.Custom);
        job.LegacyProductUninstallData.UninstallMiscFiles = ["d:tools", "s:Vendor/Tool", "logs/*.log", "readme.txt"];
        dir.Write("lib/prod/tools/a.exe");
        dir.Write("lib/prod/logs/a.log");
        dir.Write("lib/prod/logs/b.txt");
        dir.Write("lib/prod/readme.txt");
        dir.Write("lib/prod/version_prod.txt");
        // The s: entry expects the shortcut at Programs/Vendor/Tool.lnk under the Start menu
        // folder.
        var shortcut = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Vendor/Tool.lnk"));
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        File.WriteAllText(shortcut, "lnk");

        Assert.True(Uninstall(job));

        // version_prod.txt is removed as well, even though no entry names it.
        foreach (var removed in new[] { "tools", "logs/a.log", "readme.txt", "version_prod.txt" })
            Assert.False(Path.Exists(dir.Path("lib/prod", removed)), removed);
        // The wildcard takes only *.log, so b.txt stays.
        Assert.True(File.Exists(dir.Path("lib/prod/logs/b.txt")));
        Assert.False(File.Exists(shortcut));
    }

    [Theory]
    [InlineData("prod-v1", false)]
    [InlineData("gone", true)]
    [InlineData(null, true)]
    public void CustomUninstallWithoutEntriesRemovesTheVersionFolderFilesWhereThereIsOne(string versionName, bool versionFilesKept)
    {
        using var dir = new TempDir();
        var job = Job(dir, "xp", InstallType.Custom);
        job.LegacyProductUninstallData.VersionFileName = versionName;
        dir.Write("lib/prod/prod-v1/a/b.dat");
        dir.Write("lib/prod/shared.dat");

        Assert.True(Uninstall(job));

        // Only a version name that names an existing folder removes that folder's files. A missing
        // folder or a null name leaves them, and shared.dat outside survives either way.
        Assert.Equal(versionFilesKept, File.Exists(dir.Path("lib/prod/prod-v1/a/b.dat")));
        Assert.True(File.Exists(dir.Path("lib/prod/shared.dat")));
    }

    [Fact]
    public void DisabledFilesOfTheProductAreRestoredAndItsRecordsDropped()
    {
        using var dir = new TempDir();
        var job = Job(dir, "esp", InstallType.Simulator, "p3dv5");
        job.Libraries = [dir.Dir("lib")];
        // Records are keyed by slug, in the simulator's file and in each library's file. The prod
        // list in the simulator file uses a Windows separator.
        dir.Write("sim/disabled-files.json", "{\"prod\":[\"Scenery\\\\a.bgl\"],\"other\":[\"b.bgl\"]}");
        dir.Write("lib/disabled-files.json", "{\"prod\":[\"c.bgl\"]}");
        dir.Write("sim/Scenery/a.bgl.disabled", "a");
        dir.Write("sim/b.bgl.disabled", "b");
        dir.Write("sim/c.bgl.disabled", "old");
        dir.Write("sim/c.bgl", "new");

        Assert.True(Uninstall(job));

        // a.bgl.disabled is renamed back, and b belongs to other so it stays disabled.
        Assert.Equal("a", File.ReadAllText(dir.Path("sim/Scenery/a.bgl")));
        Assert.True(File.Exists(dir.Path("sim/b.bgl.disabled")));
        // c.bgl already exists, so the live file is kept rather than the disabled copy.
        Assert.Equal("new", File.ReadAllText(dir.Path("sim/c.bgl")));
        // The prod records are dropped from both files, while other's record stays.
        Assert.DoesNotContain("prod", File.ReadAllText(dir.Path("sim/disabled-files.json")));
        Assert.Contains("other", File.ReadAllText(dir.Path("sim/disabled-files.json")));
        Assert.DoesNotContain("prod", File.ReadAllText(dir.Path("lib/disabled-files.json")));
    }
}
