/*
 * Unzips downloaded chunks into the install target while downloads are still arriving, polling the
 * job's chunk list until nothing is downloading or waiting to be extracted. Execute picks up
 * chunks in the Extract state, skips the ones the extraction cache already holds, and starts
 * DoExtract for the rest; a semaphore limits how many run at once. Zip entries are matched to
 * chunk files by their MD5 name and copied to every relative path listed for that file, with a
 * SharpZipLib retry when the built-in zip reader rejects the archive. Progress and error counts
 * are shared fields updated through Interlocked.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Buildr.Proto.Protocols;
using Talmevik.Utilities;
using Saturn.Interfaces;
using Saturn.Models;
using Saturn.Utilities;

namespace Saturn.Jobs.Install.MainSubStages;

public class ExtractSubStage : ISubStage, IDisposable
{
    private readonly InstallJob job;
    private readonly SemaphoreSlim throttler;
    /// <summary>
    /// Hashes already written during the current Execute, so CurrentCount grows only the first time
    /// a given file hash is extracted. The byte value is unused; only the keys matter.
    /// </summary>
    private ConcurrentDictionary<string, byte> zipHashsExtracted = new();
    public int CurrentCount;
    public int TotalCount;
    public int ErrorCount;
    public ExtractionCache ExtractionCache { get; set; }

    public ExtractSubStage(InstallJob job)
    {
        this.job = job;
        // Allows twice the job's ThottlerLimit extractions to run together, for example 8 when the
        // limit is 4.
        this.throttler = new SemaphoreSlim(job.ThottlerLimit * 2);

        var cachePath = Path.Combine(job.CachePath, "extraction-cache.json");
        this.ExtractionCache = new ExtractionCache(cachePath);
    }

    public async Task Execute()
    {
        Console.WriteLine("Extracter starting");
        var extractions = new List<Task>();
        zipHashsExtracted = new ConcurrentDictionary<string, byte>();
        // Progress is counted per destination path, not per file: two chunks whose files list 2
        // and 3 relative paths give a TotalCount of 5.
        TotalCount = job.InboundChunks.Sum(q => q.RelevantFiles.Sum(f => f.RelativePath.Count));
        // Paths the cache records as extracted by an earlier run are counted as already done.
        CurrentCount += ExtractionCache.RelevantPathsExtracted;
        try
        {
            // Keeps polling while any chunk is still downloading, because a download may finish
            // and move to Extract after this check.
            while ((job.InboundChunks.Count(q => q.IsDownload && q.State == ChunkStage.Download) > 0)
                   || (job.InboundChunks.Count(q => q.State == ChunkStage.Extract) > 0))
            {
                await job.PauseToken.WaitWhilePausedAsync(job.CancelToken);
                var pendingExtracts = job.InboundChunks.Where(q => q.State == ChunkStage.Extract);
                if (pendingExtracts.Count() > 0)
                {
                    job.Timing.Start(TimingAnalyticsMetrics.ExtractTime);
                    Console.WriteLine("Extracter picked up pending chunks " + pendingExtracts.Count());
                }

                foreach (var inboundChunk in pendingExtracts)
                {
                    await job.PauseToken.WaitWhilePausedAsync(job.CancelToken);
                    // A cached chunk skips extraction and moves straight to Convert.
                    if (ExtractionCache.Contains(inboundChunk))
                    {
                        Console.WriteLine("Skipping extraction of " + inboundChunk.LocalPath);
                        inboundChunk.State = ChunkStage.Convert;
                        continue;
                    }

                    extractions.Add(DoExtract(inboundChunk));
                }

                // The list keeps every task started so far, so this waits for the current batch
                // along with any earlier ones before the next poll, 100 ms later.
                await Task.WhenAll(extractions);
                job.Timing.Stop(TimingAnalyticsMetrics.ExtractTime);
                await Task.Delay(100);
            }

            // Waits again in case tasks were added in the last pass before the loop ended.
            await Task.WhenAll(extractions);
            Console.WriteLine("Extract Complete");
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Extract Cancelled");
            throw;
        }
        finally
        {
            job.Timing.Stop(TimingAnalyticsMetrics.ExtractTime);
        }
    }

    private async Task DoExtract(InboundChunk chunk)
    {
        // Waits here before any work, so at most the semaphore's count of chunks are read at the
        // same time; the finally releases the slot even when extraction throws.
        await throttler.WaitAsync();
        try
        {
            Console.WriteLine("Extract chunk " + chunk.LocalPath);
            var errors = ErrorCount;
            await ExtractChunk(chunk);
            // The state changes only after ExtractChunk has returned. The cache entry is written
            // only when no error was counted meanwhile and the job was not cancelled, so a chunk
            // that failed or stopped midway is extracted again by a later run.
            chunk.State = ChunkStage.Convert;
            if (ErrorCount == errors && !job.CancelToken.IsCancellationRequested)
                ExtractionCache.AddEntry(chunk);
        }
        finally
        {
            throttler.Release();
        }
    }

    internal async Task ExtractChunk(InboundChunk chunk)
    {
        try
        {
            // An InvalidDataException from the built-in reader triggers one retry with
            // SharpZipLib; an exception from the retry falls through to the outer handlers.
            try
            {
                await ExtractChunkEntries(chunk);
            }
            catch (InvalidDataException e)
            {
                ConsoleHelper.Error("Retrying " + chunk.LocalPath + " with SharpZipLib: " + e.Message);
                await ExtractChunkEntriesFallback(chunk);
            }
        }
        catch (TaskCanceledException e)
        {
            Console.WriteLine("Extraction Cancelled");
        }
        catch (OperationCanceledException e)
        {
            Console.WriteLine("Extraction Cancelled");
        }
        catch (Exception e)
        {
            // Any other failure counts as an error, which stops DoExtract from caching the chunk,
            // and the chunk file is deleted.
            Interlocked.Increment(ref ErrorCount);
            ConsoleHelper.Error("Failed to extract " + chunk.LocalPath);
            Console.WriteLine(e);

            try
            {
                ConsoleHelper.Error("Deleting potentially corrupt chunk " + chunk.LocalPath);
                File.Delete(chunk.LocalPath);
            }
            catch (Exception e2)
            {
                ConsoleHelper.Error("Failed to delete corrupt chunk.");
                Console.WriteLine(e2);
            }

            return;
        }
    }

    private async Task ExtractChunkEntries(InboundChunk chunk)
    {
        using var chunkStream = File.OpenRead(chunk.LocalPath);

        using var zip = new System.IO.Compression.ZipArchive(chunkStream, System.IO.Compression.ZipArchiveMode.Read);

        foreach (var zipEntry in zip.Entries)
        {
            job.CancelToken.ThrowIfCancellationRequested();
            // Entries are named by the MD5 hash of their content; entries no chunk file asks for
            // are ignored.
            var chunkFileForEntry = chunk.RelevantFiles.FirstOrDefault(q => q.HashMd5 == zipEntry.Name);

            if (chunkFileForEntry != null)
            {
                await ExtractEntryToDestinations(
                    chunkFileForEntry,
                    () => zipEntry.Open(),
                    zipEntry.Length);
            }
        }
    }


    internal async Task ExtractChunkEntriesFallback(InboundChunk chunk)
    {
        using var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(File.OpenRead(chunk.LocalPath));
        foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zipFile)
        {
            job.CancelToken.ThrowIfCancellationRequested();
            if (!zipEntry.IsFile)
            {
                continue;
            }

            // SharpZipLib names may include a folder, so only the file-name part is compared, and
            // directory entries were skipped above.
            var chunkFileForEntry = chunk.RelevantFiles.FirstOrDefault(q => q.HashMd5 == Path.GetFileName(zipEntry.Name));
            if (chunkFileForEntry == null)
            {
                continue;
            }

            await ExtractEntryToDestinations(
                chunkFileForEntry,
                () => zipFile.GetInputStream(zipEntry),
                zipEntry.Size);
        }
    }

    private async Task ExtractEntryToDestinations(
        ChunkFile chunkFileForEntry,
        Func<Stream> openEntryStream,
        long entryLength)
    {
        var bufferSize = FileSize.GetOptimalBufferSize(entryLength);
        // TryAdd returns true only for the first caller with this hash, so parallel chunks that
        // hold the same file don't add to the progress count twice.
        var incrementCount = zipHashsExtracted.TryAdd(chunkFileForEntry.HashMd5, 0);

        foreach (var relativePath in chunkFileForEntry.RelativePath)
        {
            await job.PauseToken.WaitWhilePausedAsync(job.CancelToken);

            // An empty TargetPath means the current directory; both paths are made absolute so the
            // containment check below compares like with like.
            var targetRoot = Path.GetFullPath(string.IsNullOrEmpty(job.TargetPath) ? "." : job.TargetPath);
            var absoluteDestination = Path.GetFullPath(Path.Combine(
                targetRoot,
                relativePath.Replace('\\', Path.DirectorySeparatorChar)));

            if (!IsWithinFolder(targetRoot, absoluteDestination))
            {
                Interlocked.Increment(ref ErrorCount);
                ConsoleHelper.Error("Refusing to write outside the target folder: " + relativePath);
                continue;
            }

            // The stream is opened again for each destination because copying one destination
            // reads it to the end.
            using var zipEntryStream = openEntryStream();

            var directory = Path.GetDirectoryName(absoluteDestination)!;
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception e)
            {
                ConsoleHelper.Error("Unable to create directory " + directory);
                Console.WriteLine(e);
            }

            try
            {
                await using (var destWriter = new FileStream(
                    absoluteDestination,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    bufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    // OpenOrCreate keeps an existing file, so it is cut to zero length first;
                    // otherwise a shorter new file would keep the old file's trailing bytes.
                    if (destWriter.Length > 0)
                    {
                        destWriter.SetLength(0);
                    }

                    var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
                    try
                    {
                        int bytesRead;
                        // The rented array may be larger than asked for, so reads are limited to
                        // bufferSize.
                        while ((bytesRead = await zipEntryStream.ReadAsync(buffer.AsMemory(0, bufferSize), job.CancelToken)) > 0)
                        {
                            await destWriter.WriteAsync(buffer.AsMemory(0, bytesRead), job.CancelToken);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }

                    Program.Verbose("Chunk entry written " + absoluteDestination);
                }

                var fileMetadata = new FileInfo(absoluteDestination);
                // ModifiedDate is Unix seconds; the time is set after the stream is closed.
                fileMetadata.LastWriteTimeUtc = DateTimeOffset.FromUnixTimeSeconds(chunkFileForEntry.ModifiedDate).UtcDateTime;
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref ErrorCount);
                ConsoleHelper.Error("Failed to copy file to the destination: " + absoluteDestination);
                Console.WriteLine(e);
            }

            // Each destination of a first-seen hash adds one, matching the per-path TotalCount,
            // even when writing that path failed.
            if (incrementCount)
            {
                Interlocked.Increment(ref CurrentCount);
            }
        }
    }

    private static bool IsWithinFolder(string rootFullPath, string fullPath)
    {
        // With root /t, /t/a/b gives "a/b" and passes; /t itself gives "." and /x gives "../x",
        // and both are refused. A different drive gives a rooted result and is refused too.
        var relative = Path.GetRelativePath(rootFullPath, fullPath);
        return relative != "."
               && relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(relative);
    }

    public void Dispose()
    {
        throttler.Dispose();
    }
}
