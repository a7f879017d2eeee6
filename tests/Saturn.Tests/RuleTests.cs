/*
 * Checks standalone helpers: the product selector filters over every install action type, creation
 * of scenery_packs.ini, the scenery.cfg rebuild, byte and buffer size rules, the stored identifier
 * and the Sentry user placeholder.
 */
using Buildr.Proto.Protocols;
using Saturn.Analytics;
using Saturn.Downloader.Models;
using Saturn.Jobs.Install.CustomActions;
using Saturn.Models;
using Saturn.Utilities;
using Saturn.Utilities.Configuration.Scenery;
using Saturn.Utilities.Extensions;
using Saturn.Utilities.XPlane;
using Sentry;

namespace Saturn.Tests;

public class RuleTests
{
    [Fact]
    public void SelectorFiltersNeverMatchAnEmptyValue()
    {
        var actions = ProductSelectorHelper.GetAllInstallActions().ToList();

        // Seven action types exist. Empty or null filter values match none of them, and the
        // filters chain, each narrowing the previous result.
        Assert.Equal(7, actions.Count);
        Assert.Empty(actions.FilterBySlug(""));
        Assert.Empty(actions.FilterBySlug(null));
        Assert.Empty(actions.FilterByName([""]));
        // No action is selected by the msfs simulator slug.
        Assert.Empty(actions.FilterBySimulatorSlug("msfs"));
        Assert.Equal([typeof(BackupAicraftCfg)], actions.FilterByPlatformSlug("esp").FilterByInstallStage(InstallStage.PreInstall));
        Assert.Equal([typeof(CleanLegacyObjectFlow)], actions.FilterByName(["CLEAN_LEGACY_OF2", "UNKNOWN"]).FilterByInstallStage(InstallStage.PostInstall));
        // The named action exists but has no post-uninstall step.
        Assert.Empty(actions.FilterByName(["REGISTER_A2A_ADDON"]).FilterByUninstallStage(InstallStage.PostUninstall));
    }

    [Fact]
    public void SceneryPacksFileIsCreatedWithEveryFolderEnabled()
    {
        using var dir = new TempDir();
        dir.Dir("sim/Custom Scenery/b");
        // Folder b is created before a; the file lists them sorted after the header lines, each
        // enabled with a trailing slash.
        dir.Dir("sim/Custom Scenery/a");

        new XPlaneSceneryPacks(dir.Path("sim")).SaveSceneryPacks();

        Assert.Equal(new[] { "I", "1000 Version", "SCENERY", "", "SCENERY_PACK Custom Scenery/a/", "SCENERY_PACK Custom Scenery/b/" },
            File.ReadAllLines(dir.Path("sim/Custom Scenery/scenery_packs.ini")));
    }

    [Fact]
    public void SceneryCfgKeepsAreasWithoutLocalAndNumbersThemUnpadded()
    {
        using var dir = new TempDir();
        dir.Dir("sim/Scenery/World");
        // Area.7 points at an existing folder, Area.8 at a missing one and Area.9 has no Local.
        // After Rebuild only Area.8 is dropped, and the rest are renumbered 1 and 2 with no zero
        // padding.
        dir.Write("sim/scenery.cfg", "[General]\nclean_on_exit=TRUE\n[Area.7]\nLocal=Scenery\\World\n[Area.8]\nLocal=Gone\n[Area.9]\nTitle=No local\n");
        var config = new SceneryConfiguration(new Simulator { Path = dir.Path("sim") }, []);

        config.Rebuild();
        config.Save();

        Assert.Equal(new[] { "[General]", "clean_on_exit=TRUE", "", "[Area.1]", "Local=Scenery\\World", "", "[Area.2]", "Title=No local" },
            File.ReadAllLines(dir.Path("sim/scenery.cfg")));
    }

    [Fact]
    public void BytesToStringUsesBase1024UnitsAndKeepsTheSign()
    {
        Assert.Equal("0 B", Statistics.BytesToString(0));
        // 1536 / 1024 = 1.5, so the result is 1.5 KB. The sign carries through to -2 MB.
        Assert.Equal("1.5 KB", Statistics.BytesToString(1536));
        Assert.Equal("-2 MB", Statistics.BytesToString(-2 * 1024 * 1024));
        Assert.Equal("Unknown B", Statistics.BytesToString(0.5));
    }

    [Fact]
    public void BufferSizeFollowsDecimalSizeBands()
    {
        Assert.Equal(81920, FileSize.GetOptimalBufferSize(0));
        // The bands are decimal: 999,999 is still in the lowest band, 5,000,000 gets 262144 (256
        // KiB), and 2,000,000,000,000 gets the 16 MiB top band.
        Assert.Equal(81920, FileSize.GetOptimalBufferSize(999_999));
        Assert.Equal(262144, FileSize.GetOptimalBufferSize(5_000_000));
        Assert.Equal(16777216, FileSize.GetOptimalBufferSize(2_000_000_000_000));
    }

    [Fact]
    public void IdentifierIsStoredAndKeptAcrossReads()
    {
        // The identifier is a GUID written to a file under ApplicationData; later reads and
        // DownloadInformation.user all return the same value.
        var first = Identifier.GetIdentifier();

        Assert.True(Guid.TryParse(first, out _));
        Assert.Equal(first, Identifier.GetIdentifier());
        Assert.Equal(first, new DownloadInformation().user);
        Assert.Equal(first, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talmevik", "identifier")));
    }

    [Fact]
    public void SentryPlaceholderNeverReplacesASetUser()
    {
        var user = new SentryUser { Id = "user" };

        CurrentSentryUser.SetPlaceholder(new SentryUser { Id = "first placeholder" });
        CurrentSentryUser.Set(user);
        // A placeholder set before or after a real user never displaces it, and once a user is set
        // IsPending is false.
        CurrentSentryUser.SetPlaceholder(new SentryUser { Id = "placeholder" });

        Assert.Same(user, CurrentSentryUser.User);
        Assert.False(CurrentSentryUser.IsPending);
    }
}
