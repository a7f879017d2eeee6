/*
 * Runs InstallJobRunner end to end against a ChunkServer on loopback. Each InboundChunk is a zip
 * whose entries are named by file hash, and its RelevantFiles map each hash to one or more
 * relative target paths. The tests cover extraction and modified dates, the custom actions chosen
 * for the job, reuse of the cache across runs through chunk State, refusal of paths that escape
 * the target, failed extraction, resumed downloads from a .c4.temp file, pause and cancel.
 * Local-file tests skip the server by starting a chunk at Extract with no Url.
 */
using System.Net;
using System.Net.Sockets;
using Buildr.Proto.Protocols;
using Saturn.Downloader;
using Saturn.Downloader.Models;
using Saturn.Jobs.Install;
using Saturn.Messages.Core;
using Saturn.Models;

namespace Saturn.Tests;

public class InstallJobTests
{
    /// <summary>
    /// Every path listed gets the content of the zip entry named by the hash. ModifiedDate is in
    /// Unix seconds and becomes the file's last write time.
    /// </summary>
    private static ChunkFile File(string hash, params string[] paths) => new() { HashMd5 = hash, RelativePath = paths.ToList(), ModifiedDate = 1_600_000_000 };

    /// <summary>
    /// The esp-based simulator, the product slug and CLEAN_LEGACY_OF2 decide which pre- and
    /// post-install actions the selectors pick. The first test checks the effects of the backup and
    /// the driver registration.
    /// </summary>
    private static InstallJob Job(TempDir dir, params InboundChunk[] chunks) => new()
    {
        ID = 9, TargetPath = dir.Dir("target"), CachePath = dir.Path("cache"), InboundChunks = chunks.ToList(),
        Product = new Product { Slug = "aerosoft-vdgs-driver", CustomActions = ["CLEAN_LEGACY_OF2"] },
        Simulator = new Simulator { Path = dir.Dir("sim"), Abbreviation = "msfs", Base = "esp", AddonConfigPaths = [dir.Dir("cfg") + "/UserCfg.opt"] }
    };

    /// <summary>
    /// IsDownload sends the chunk through the downloader from Url; LocalPath under cache is where
    /// the zip ends up.
    /// </summary>
    private static InboundChunk Chunk(TempDir dir, ChunkServer server, string name, byte[] zip, params ChunkFile[] files) => new()
    {
        Url = server.Add(name, zip), LocalPath = dir.Path("cache", name), IsDownload = true, RelevantFiles = files.ToList()
    };

    private static (InstallJob Job, InboundChunk[] Chunks) TwoChunkJob(TempDir dir, ChunkServer server)
    {
        // c1 maps h1 to two paths and holds an unlisted entry that no RelevantFiles entry names.
        // c2 carries a single file.
        var chunks = new[]
        {
            Chunk(dir, server, "c1.zip", TestSupport.Zip(("h1", "one"), ("h2", "cfg"), ("unlisted", "?")),
                File("h1", "Scenery/a.bgl", "Scenery/Copy/a.bgl"), File("h2", "SimObjects/A/aircraft.cfg")),
            Chunk(dir, server, "c2.zip", TestSupport.Zip(("h3", "three")), File("h3", "Effects/c.fx"))
        };
        var job = Job(dir, chunks);
        // RequiredFiles is every relevant file of both chunks, six target paths' worth across
        // three hashes.
        job.RequiredFiles = chunks.SelectMany(c => c.RelevantFiles).ToList();
        return (job, chunks);
    }

    [Fact]
    public void InstallDownloadsAndExtractsChunksAndRunsTheChosenActions()
    {
        using var dir = new TempDir();
        using var server = new ChunkServer();
        var (job, _) = TwoChunkJob(dir, server);
        // A live aircraft.cfg gives the pre-install backup something to copy before h2 overwrites
        // it.
        dir.Write("target/SimObjects/A/aircraft.cfg", "original");
        var runner = new InstallJobRunner(job);

        Assert.True(TestSupport.Run<InstallResponseMessage>(runner).Status);

        Assert.Equal("one", System.IO.File.ReadAllText(dir.Path("target/Scenery/a.bgl")));
        Assert.Equal("one", System.IO.File.ReadAllText(dir.Path("target/Scenery/Copy/a.bgl")));
        Assert.Equal("cfg", System.IO.File.ReadAllText(dir.Path("target/SimObjects/A/aircraft.cfg")));
        Assert.Equal("three", System.IO.File.ReadAllText(dir.Path("target/Effects/c.fx")));
        // The modified date of 1_600_000_000 seconds is applied as the UTC last write time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_600_000_000).UtcDateTime, System.IO.File.GetLastWriteTimeUtc(dir.Path("target/Effects/c.fx")));
        Assert.Equal(1.0, runner.Progress);
        // PreInstall by platform (esp) backs aircraft.cfg up before it is replaced.
        Assert.Equal("original", System.IO.File.ReadAllText(dir.Path("target/SimObjects/A/aircraft.backup-talmevik")));
        // PostInstall by slug registers the driver in exe.xml.
        Assert.Contains("Aerosoft VDGS Driver", System.IO.File.ReadAllText(dir.Path("cfg/exe.xml")));
    }

    [Fact]
    public void ASecondRunWithTheSameCacheSkipsTheExtractedChunksAndEnds()
    {
        using var dir = new TempDir();
        using var server = new ChunkServer();
        Assert.True(TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(TwoChunkJob(dir, server).Job)).Status);
        // Deleting one extracted file shows whether the second run extracts again.
        System.IO.File.Delete(dir.Path("target/Effects/c.fx"));

        var (job, chunks) = TwoChunkJob(dir, server);
        Assert.True(TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(job)).Status);

        // The file stays missing, so the second run skipped extraction through the shared cache.
        // Every chunk ends at Convert instead.
        Assert.False(System.IO.File.Exists(dir.Path("target/Effects/c.fx")));
        Assert.All(chunks, c => Assert.Equal(ChunkStage.Convert, c.State));
    }

    [Fact]
    public void AnEntryOutsideTheTargetIsRefusedAndCounted()
    {
        using var dir = new TempDir();
        var local = new InboundChunk
        {
            LocalPath = dir.Path("c.zip"), State = ChunkStage.Extract,
            RelevantFiles = [File("h1", "../escaped.txt", "inside.txt")]
        };
        System.IO.File.WriteAllBytes(local.LocalPath, TestSupport.Zip(("h1", "data")));

        // Status is false, yet the inside path is still written: the escaping path is refused on
        // its own and counted as a failure without stopping the rest of the chunk.
        Assert.False(TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(Job(dir, local))).Status);

        Assert.False(System.IO.File.Exists(dir.Path("escaped.txt")));
        Assert.True(System.IO.File.Exists(dir.Path("target/inside.txt")));
    }

    [Fact]
    public void AChunkThatFailsToExtractIsNotCachedAndTheNextRunExtractsIt()
    {
        using var dir = new TempDir();
        var local = new InboundChunk { LocalPath = dir.Path("c.zip"), State = ChunkStage.Extract, RelevantFiles = [File("h1", "a.txt")] };
        // These bytes are not a zip, so extraction fails and the run reports false.
        System.IO.File.WriteAllText(local.LocalPath, "not a zip");
        Assert.False(TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(Job(dir, local))).Status);

        System.IO.File.WriteAllBytes(local.LocalPath, TestSupport.Zip(("h1", "data")));
        // The same chunk object is reused with real zip bytes and its State put back to Extract
        // for the retry.
        local.State = ChunkStage.Extract;
        Assert.True(TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(Job(dir, local))).Status);

        Assert.Equal("data", System.IO.File.ReadAllText(dir.Path("target/a.txt")));
    }

    [Theory]
    [InlineData(false, "xyzwEFGHIJ")]
    [InlineData(true, "ABCDEFGHIJ")]
    public async Task ADownloadResumesFromAnExistingTempFileOrStartsOverWhereTheServerIgnoresTheRange(bool ignoresRange, string expected)
    {
        using var dir = new TempDir();
        using var server = new ChunkServer { IgnoresRange = ignoresRange };
        var url = server.Add("c.zip", "ABCDEFGHIJ"u8.ToArray());
        var path = dir.Path("c.zip");
        // The leftover 4-byte temp file makes the downloader ask for bytes=4-. A server that
        // honours it returns EFGHIJ with 206, which is appended to xyzw. One that ignores it sends
        // the whole body with 200, so the file must start over as ABCDEFGHIJ.
        System.IO.File.WriteAllText(path + ".c4.temp", "xyzw");

        Assert.True(await new FileDownloader(new Uri(url), path, CancellationToken.None, default, null).Download());

        Assert.Equal(expected, System.IO.File.ReadAllText(path));
        Assert.Equal("bytes=4-", Assert.Single(server.Ranges));
        // On success the temp file is gone and only the final path remains.
        Assert.False(System.IO.File.Exists(path + ".c4.temp"));
    }

    [Fact]
    public async Task CancelEndsADownloadWaitingForHeadersAndStopsItsReports()
    {
        using var dir = new TempDir();
        // The listener is started but never accepts or answers, so the request hangs while it
        // waits for headers.
        var stalled = new TcpListener(IPAddress.Loopback, 0);
        stalled.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/c.zip";
        var reports = 0;
        // The token cancels after 1000 ms, while the download still waits for headers.
        using var cancel = new CancellationTokenSource(1000);
        try
        {
            var progress = new Progress<Statistics>(_ => Interlocked.Increment(ref reports));
            // WaitAsync bounds the test at 10 s in case cancellation is ignored. Download must
            // return false.
            Assert.False(await new FileDownloader(new Uri(url), dir.Path("c.zip"), cancel.Token, default, progress).Download().WaitAsync(TimeSpan.FromSeconds(10)));

            // Reports already in flight get 500 ms to land; the further 2 s must add none.
            await Task.Delay(500);
            var afterCancel = reports;
            await Task.Delay(2000);
            Assert.Equal(afterCancel, reports);
        }
        finally
        {
            stalled.Stop();
        }
    }

    [Fact]
    public async Task PauseHoldsTheTransferUntilResume()
    {
        using var dir = new TempDir();
        using var server = new ChunkServer();
        var (job, _) = TwoChunkJob(dir, server);
        // The job is paused before starting. After 1.5 s the server must have had no request and
        // the run must still be pending.
        job.Pause();
        var completion = Task.Run(() => TestSupport.Run<InstallResponseMessage>(new InstallJobRunner(job)));

        await Task.Delay(1500);
        Assert.Empty(server.Ranges);
        Assert.False(completion.IsCompleted);
        job.Resume();

        Assert.True((await completion).Status);
        Assert.True(System.IO.File.Exists(dir.Path("target/Effects/c.fx")));
    }

    [Fact]
    public async Task CancelDeletesThePartialDownloadAndAnswersStatusFalse()
    {
        using var dir = new TempDir();
        using var server = new ChunkServer();
        var (job, chunks) = TwoChunkJob(dir, server);
        // A partial temp file for c1, which cancellation is expected to delete.
        dir.Write("cache/c1.zip.c4.temp", "partial");
        // The pause keeps the transfer from starting, so the cancel lands before any chunk
        // advances.
        job.Pause();
        var runner = new InstallJobRunner(job);
        var completion = Task.Run(() => TestSupport.Run<InstallResponseMessage>(runner));

        await Task.Delay(1000);
        runner.Cancel();

        // A cancelled run answers false, removes the partial file, leaves every chunk at Start and
        // runs no post-install action, so exe.xml never appears.
        Assert.False((await completion).Status);
        Assert.False(System.IO.File.Exists(dir.Path("cache/c1.zip.c4.temp")));
        Assert.All(chunks, c => Assert.Equal(ChunkStage.Start, c.State));
        Assert.False(System.IO.File.Exists(dir.Path("cfg/exe.xml")));
    }
}
