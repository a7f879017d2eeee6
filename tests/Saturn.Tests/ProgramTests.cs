/*
 * Feeds Program.Main a script on standard input and collects standard output in a synchronized
 * writer, restoring both consoles in finally even when Main throws. The script holds a valid
 * shortcut job file, a missing file, an unparseable file, pause with an unknown ID, resume alone
 * and an unknown command. The test expects a JSON response for the shortcut, an error name for
 * each of the failing lines, exactly two usage lines, and the link folder on disk.
 */
namespace Saturn.Tests;

public class ProgramTests
{
    [Fact]
    public void MainRunsJobFilesFromStandardInputAndAnswersBadCommands()
    {
        using var dir = new TempDir();
        dir.Dir("lib/prod");
        var job = dir.Write("shortcut.json", $"{{\"ID\": 41, \"TargetManifestPath\": \"{dir.Path("lib/prod")}\", \"ShortcutFolderPath\": \"{dir.Dir("links")}\"}}");
        var broken = dir.Write("broken.json", "{ not json");
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        // The lines are separated by \n; Main must read them one by one until input ends.
        Console.SetIn(new StringReader($"shortcut {job}\nuninstall {dir.Path("missing.json")}\ninstall {broken}\npause 999\nresume\nhello world\n"));
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            Program.Main([]);
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var lines = output.ToString().Split(Environment.NewLine);
        Assert.Contains("{\"Name\":\"CreateFolderShortcutResponseMessage\",\"ID\":41,\"Completed\":true,\"Payload\":{\"Error\":0}}", lines);
        Assert.Contains("ManifestDoesntExist", lines);
        Assert.Contains("CantReadManifest", lines);
        Assert.Contains("JobDoesntExist", lines);
        Assert.Equal(2, lines.Count(l => l.StartsWith("usage:")));
        Assert.True(Directory.Exists(dir.Path("links/prod")));
    }
}
