/*
 * Checks the install and uninstall custom actions against throwaway folders by reading back the
 * files each action leaves behind. The uninstall tests go through UninstallJobRunner via the
 * Uninstall helper. The install tests call an action's OnInstall directly with a bare InstallJob.
 * Msfs points the simulator's addon config path into the temp cfg folder, and the assertions
 * expect exe.xml to appear beside that UserCfg.opt. Several tests run an install twice on one job,
 * so a second run that changes more would show up. Start menu, Documents and Program Files paths
 * resolve inside the folders TestSupport.Isolate sets up.
 */
using System.Xml;
using Saturn.Jobs.Install;
using Saturn.Jobs.Install.CustomActions;
using Saturn.Jobs.Uninstall;
using Saturn.Messages.Core;
using Saturn.Models;

namespace Saturn.Tests;

public class CustomActionTests
{
    /// <summary>
    /// An unrelated exe.xml entry, used to check that adding or removing the driver leaves other
    /// launch entries in place.
    /// </summary>
    private const string OtherAddon = "<Launch.Addon><Name>Other</Name><Disabled>False</Disabled><Path>other.exe</Path></Launch.Addon>";
    /// <summary>
    /// If the Start menu folder comes back empty, Combine leaves just "Programs", and GetFullPath
    /// then places it under the working folder that Isolate sets.
    /// </summary>
    private static readonly string StartMenuPrograms = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"));

    /// <summary>
    /// Abbreviation also fills Base, so passing another value such as p3dv5 makes the simulator
    /// look like a different one to the actions.
    /// </summary>
    private static Simulator Msfs(TempDir dir, string abbreviation = "msfs") =>
        new() { Path = dir.Dir("sim"), Abbreviation = abbreviation, Base = abbreviation, AddonConfigPaths = [dir.Dir("cfg") + "/UserCfg.opt"] };

    /// <summary>
    /// The platform slug is fixed and the simulator defaults to Msfs(dir). The assertion fails the
    /// test whenever the runner reports Status false.
    /// </summary>
    private static void Uninstall(TempDir dir, string slug, Simulator simulator = null) =>
        Assert.True(TestSupport.Run<UninstallResponseMessage>(new UninstallJobRunner(new UninstallJob
        {
            ID = 4, Slug = slug, PlatformSlug = "msfs", InstallType = InstallType.Simulator, InstallationPath = dir.Dir("target"),
            Simulator = simulator ?? Msfs(dir)
        })).Status);

    /// <summary>
    /// Matches on the exact Name text, so a result of 0 proves removal and 1 proves the driver was
    /// not added twice.
    /// </summary>
    private static int DriverEntries(string exeXml)
    {
        var doc = new XmlDocument();
        doc.Load(exeXml);
        return doc.SelectNodes("//Launch.Addon[Name='Aerosoft VDGS Driver']")!.Count;
    }

    [Fact]
    public void UninstallRestoresTheBuildingsBackup()
    {
        using var dir = new TempDir();
        // The backup holds the original texture while the live file holds the key texture, which
        // is the state an install leaves.
        dir.Write("target/TALMEVIK/Scripts/BuildingsHD/Backup/Texture/k.dds", "original");
        dir.Write("target/Texture/k.dds", "key");

        Uninstall(dir, "global-buildings");

        Assert.Equal("original", File.ReadAllText(dir.Path("target/Texture/k.dds")));
    }

    [Fact]
    public void UninstallRemovesOnlyTheDriverFromExeXml()
    {
        using var dir = new TempDir();
        // The declaration names Windows-1252, so removal has to load and rewrite a file in that
        // encoding while keeping the other entry.
        dir.Write("cfg/exe.xml", $"<?xml version=\"1.0\" encoding=\"Windows-1252\"?><SimBase.Document Type=\"SimConnect\" version=\"1,0\">{OtherAddon}" +
            "<Launch.Addon><Name>Aerosoft VDGS Driver</Name><Disabled>False</Disabled><Path>d.exe</Path></Launch.Addon></SimBase.Document>");

        Uninstall(dir, "aerosoft-vdgs-driver");

        Assert.Equal(0, DriverEntries(dir.Path("cfg/exe.xml")));
        Assert.Contains("<Name>Other</Name>", File.ReadAllText(dir.Path("cfg/exe.xml")));
    }

    [Fact]
    public void UninstallRemovesTheChasePlaneShortcut()
    {
        using var dir = new TempDir();
        // Nothing else creates this folder in the isolated home, and the fake shortcut needs a
        // place to go.
        Directory.CreateDirectory(StartMenuPrograms);
        File.WriteAllText(Path.Combine(StartMenuPrograms, "ChasePlane.lnk"), "lnk");

        Uninstall(dir, "p42-chaseplane");

        Assert.False(File.Exists(Path.Combine(StartMenuPrograms, "ChasePlane.lnk")));
    }

    [Fact]
    public void AerosoftInstallAddsTheDriverOnceAndKeepsOtherEntries()
    {
        using var dir = new TempDir();
        var exeXml = dir.Write("cfg/exe.xml", $"<SimBase.Document Type=\"SimConnect\" version=\"1,0\">{OtherAddon}</SimBase.Document>");
        var job = new InstallJob { Simulator = Msfs(dir) };

        // The second call runs on the same file and job; the count of 1 below shows it finds the
        // entry and adds none.
        new AerosoftExeXmlActions().OnInstall(job);
        new AerosoftExeXmlActions().OnInstall(job);

        Assert.Equal(1, DriverEntries(exeXml));
        Assert.Contains("<Name>Other</Name>", File.ReadAllText(exeXml));
    }

    [Fact]
    public void AerosoftInstallReplacesAMalformedExeXml()
    {
        using var dir = new TempDir();
        // The elements are left unclosed, so the file cannot be parsed. The test expects a fresh
        // document rather than an exception.
        var exeXml = dir.Write("cfg/exe.xml", "<SimBase.Document><Launch.Addon>");

        new AerosoftExeXmlActions().OnInstall(new InstallJob { Simulator = Msfs(dir) });

        Assert.Equal(1, DriverEntries(exeXml));
        var doc = new XmlDocument();
        doc.Load(exeXml);
        Assert.Equal("SimBase.Document", doc.DocumentElement!.Name);
        Assert.Equal("1,0", doc.DocumentElement.GetAttribute("version"));
        // The driver path is built from the simulator folder's Community subfolder, not from the
        // cfg folder that holds exe.xml.
        Assert.Equal(Path.Combine(dir.Path("sim"), "Community", "aerosoft-vdgs-driver", "aerosoft-vdgs-driver.exe"),
            doc.SelectSingleNode("//Launch.Addon/Path")!.InnerText);
    }

    [Fact]
    public void AerosoftInstallSkipsOtherSimulators()
    {
        using var dir = new TempDir();

        // A p3dv5 simulator is skipped outright, so no exe.xml is created.
        new AerosoftExeXmlActions().OnInstall(new InstallJob { Simulator = Msfs(dir, "p3dv5") });

        Assert.False(File.Exists(dir.Path("cfg/exe.xml")));
    }

    [Theory]
    [InlineData("original")]
    [InlineData(null)]
    public void BuildingsInstallBacksUpOriginalsOnceThenCopiesKeyTextures(string originalTexture)
    {
        using var dir = new TempDir();
        const string core = "target/TALMEVIK/Scripts/BuildingsHD/Core/";
        dir.Write(core + "Texture/k.dds", "key");
        dir.Write(core + "Scenery/Global/Scenery/s.bgl", "key scenery");
        // In the null case no live texture exists, so no texture backup should appear, while the
        // scenery original is still backed up.
        if (originalTexture != null)
            dir.Write("target/Texture/k.dds", originalTexture);
        dir.Write("target/Scenery/Global/Scenery/s.bgl", "original scenery");
        var job = new InstallJob { TargetPath = dir.Path("target"), InstallType = InstallType.Simulator };

        new BuildingsHDActions().OnInstall(job);
        // Backup happens only once: if the second run backed up again it would save the key files
        // copied by the first run, and the backup checks would read "key".
        new BuildingsHDActions().OnInstall(job);

        var textureBackup = dir.Path("target/TALMEVIK/Scripts/BuildingsHD/Backup/Texture/k.dds");
        // Read as null when the backup is absent, so one comparison covers both theory cases.
        Assert.Equal(originalTexture, File.Exists(textureBackup) ? File.ReadAllText(textureBackup) : null);
        Assert.Equal("original scenery", File.ReadAllText(dir.Path("target/TALMEVIK/Scripts/BuildingsHD/Backup/Scenery/Global/Scenery/s.bgl")));
        Assert.Equal("key", File.ReadAllText(dir.Path("target/Texture/k.dds")));
        Assert.Equal("key scenery", File.ReadAllText(dir.Path("target/Scenery/Global/Scenery/s.bgl")));
    }

    [Fact]
    public void TfdiInstallExtractsItsZipsAndSkipsEntriesOutsideTheirFolder()
    {
        using var dir = new TempDir();
        const string partner = "target/TALMEVIK/Partners/TFDi Design/";
        // Each .tmp.c4 file is a zip. The first holds a ../ entry that must not be written beside
        // the extraction folder.
        File.WriteAllBytes(dir.Write(partner + "AddonManager.tmp.c4"), TestSupport.Zip(("AddonManager.exe", "exe"), ("../escaped.txt", "no")));
        File.WriteAllBytes(dir.Write(partner + "Documents.tmp.c4"), TestSupport.Zip(("TFDi Design/manual.txt", "doc")));

        new TfdiActions().OnInstall(new InstallJob { TargetPath = dir.Path("target") });

        var programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TFDi Design");
        // The manager zip lands in an Addon Manager subfolder under Program Files (x86). The
        // documents zip goes under Documents, and its entry path already carries the vendor
        // folder.
        Assert.Equal("exe", File.ReadAllText(Path.Combine(programFiles, "Addon Manager", "AddonManager.exe")));
        Assert.False(File.Exists(Path.Combine(programFiles, "escaped.txt")));
        Assert.Equal("doc", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TFDi Design", "manual.txt")));
    }
}
