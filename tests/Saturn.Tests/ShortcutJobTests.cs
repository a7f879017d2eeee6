/*
 * Runs CreateFolderShortcutRunner on temp folders and reads back the JobErrors it reports. The
 * link is made inside the shortcut folder under the target's last segment, here prod. An existing
 * symbolic link there is replaced, while a real folder of that name is left untouched and the job
 * reports SymlinkFailed.
 */
using Saturn.Jobs.Shortcuts;
using Saturn.Messages.Core;

namespace Saturn.Tests;

public class ShortcutJobTests
{
    private static JobErrors MakeShortcut(string target, string folder) =>
        TestSupport.Run<CreateFolderShortcutResponseMessage>(new CreateFolderShortcutRunner(new CreateFolderShortcutJob(5, target, folder))).Error;

    [Fact]
    public void ShortcutLinksTheFolderReplacingAnOldLink()
    {
        using var dir = new TempDir();
        dir.Write("lib/prod/a.txt");
        // This link points at another folder and must end up pointing at lib/prod.
        Directory.CreateSymbolicLink(Path.Combine(dir.Dir("links"), "prod"), dir.Dir("old"));

        Assert.Equal(JobErrors.NoError, MakeShortcut(dir.Path("lib/prod"), dir.Path("links")));

        Assert.Equal(dir.Path("lib/prod"), new DirectoryInfo(dir.Path("links/prod")).LinkTarget);
        Assert.True(File.Exists(dir.Path("links/prod/a.txt")));
    }

    [Fact]
    public void ShortcutAnswersSymlinkFailedWhenARealFolderIsInTheWay()
    {
        using var dir = new TempDir();
        dir.Write("lib/prod/a.txt");
        dir.Write("links/prod/mine.txt");

        Assert.Equal(JobErrors.SymlinkFailed, MakeShortcut(dir.Path("lib/prod"), dir.Path("links")));

        Assert.True(File.Exists(dir.Path("links/prod/mine.txt")));
    }
}
