/*
 * Downloads one URI into a temporary file beside the target path and resumes from the bytes
 * already on disk with a Range request. When the body is complete, the file is moved into place.
 * The copy pushes byte counts into StatisticsGenerator, and a timer pulls a snapshot from it every
 * 800 ms for the caller's progress handler. Download retries I/O and HTTP failures one second
 * apart until cancellation. It deletes both files when the cancel surfaces as
 * TaskCanceledException, and it sends success or failure analytics.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Saturn.Analytics;
using Saturn.Downloader.Models;
using Saturn.Interfaces;
using Saturn.Utilities;
using Saturn.Utilities.Pause;
using Timer = System.Timers.Timer;

namespace Saturn.Downloader
{
    internal class FileDownloader
    {
        private readonly HttpClient client;
        private IProgress<long> fileDownloadProgress;
        private readonly Uri uri;
        private readonly string path;
        private readonly string finalPath;
        private readonly StatisticsGenerator statsGenerator;
        private readonly Timer statsUpdateTimer;
        private long remoteSize;
        private readonly IProgress<Statistics> comprehensiveProgress;
        private readonly CancellationToken cancelToken;
        private readonly PauseToken pauseToken;
        private readonly Stopwatch fileDownloadTime;
        /// <summary>
        /// Holds the bytes already on disk when the current attempt began. It is reset to 0 when
        /// the server sends a whole body, and ProgressUpdated adds it to the count within the
        /// response.
        /// </summary>
        private long startRange = 0;
        /// <summary>
        /// Holds the Content-Length of the last response only, so a resumed download reports just
        /// the bytes fetched in that response.
        /// </summary>
        private long analyticsTotalSize = 0;

        public FileDownloader(
            Uri uri,
            string path,
            CancellationToken cancelToken,
            PauseToken pauseToken,
            IProgress<Statistics> comprehensiveProgress,
            long remoteSize = 0,
            int throttleTime = 10
        )
        {
            this.uri = uri;
            this.finalPath = path;
            // Bytes are written to this temp path; finalPath receives them only through the move
            // in FinalizeDownload.
            this.path = finalPath + ".c4.temp";
            this.remoteSize = remoteSize;
            this.comprehensiveProgress = comprehensiveProgress;
            this.cancelToken = cancelToken;
            this.pauseToken = pauseToken;
            client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; // Disable the HttpClient Timeout
            // Progress<long> captures the synchronization context current at construction, so
            // ProgressUpdated may run as a posted callback rather than inside the copy loop.
            fileDownloadProgress = new Progress<long>(ProgressUpdated);
            // Here path is the constructor parameter, the final path, not the temp field, so
            // snapshots report the destination as LocalPath.
            statsGenerator = new StatisticsGenerator(remoteSize, path, throttleTime);
            fileDownloadTime = new Stopwatch();
            // With the default throttleTime of 10, the 800 ms interval makes the speed an average
            // over roughly the last eight seconds.
            statsUpdateTimer = new Timer(800);
            statsUpdateTimer.Elapsed += StatisticsUpdate;
            statsUpdateTimer.Start();
        }

        private void StatisticsUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread for each tick; GetLatestStats takes its own lock.
            comprehensiveProgress?.Report(statsGenerator.GetLatestStats());
        }

        // Updates the StatisticsGenerator only
        private void ProgressUpdated(long currentBytes)
        {
            // After cancellation the count is no longer pushed, so the generator keeps the last
            // value it saw.
            if (cancelToken.IsCancellationRequested) return;

            // Example: 3000 bytes were on disk and 500 have arrived in this response, so
            // CurrentSize becomes 3500.
            statsGenerator.CurrentSize = startRange + currentBytes;
        }

        public async Task<bool> Download()
        {
            // Retry loop
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    HttpStatusCode status;
                    // Stopwatch.Start does nothing while the watch is already running, so the
                    // duration sent to analytics spans every attempt and the one-second waits
                    // between them.
                    fileDownloadTime.Start();
                    // Each attempt re-measures the temp file, so bytes written before an
                    // interruption are not fetched again.
                    startRange = GetStartingRange();
                    // Example: with remoteSize 5000 and a 5000-byte temp file left by an earlier
                    // run, the file is moved into place with no request and no analytics.
                    if (remoteSize != 0 && remoteSize == startRange)
                    {
                        FinalizeDownload();
                        return true;
                    }

                    await pauseToken.WaitWhilePausedAsync(cancelToken);
                    // The header lives on this instance's client and is replaced on each attempt.
                    // A start of 3000 asks for "bytes=3000-", and 0 asks for the whole body as a
                    // range.
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(startRange, null);

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of being buffered in memory.
                    using (
                        var response = await client.GetAsync(
                            uri,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancelToken
                        )
                    )
                    {
                        // A non-success status throws HttpRequestException, which the transient
                        // catch below turns into a retry after one second.
                        response.EnsureSuccessStatusCode();
                        status = response.StatusCode;
                        // A server that ignores the range sends the whole body, which is then
                        // written from the start instead of after the bytes already on disk.
                        if (status != HttpStatusCode.PartialContent)
                            startRange = 0;

                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (
                            FileStream output = File.OpenWrite(path)
                        )
                        {
                            if (response.Content.Headers.ContentLength != null)
                            {
                                // Example: 3000 bytes on disk and a 206 response with
                                // Content-Length 2000 give a total of 5000. Without
                                // Content-Length, the total stays at the remoteSize given to the
                                // constructor.
                                statsGenerator.SetTotalSize(
                                    (long)(response.Content.Headers.ContentLength + startRange)
                                );

                                analyticsTotalSize = (long)response.Content.Headers.ContentLength;
                            }

                            // OpenWrite does not truncate the file, so seeking to the end of the
                            // existing bytes appends the new body after them; a whole body
                            // (startRange 0) is written over them from the start.
                            output.Seek(startRange, SeekOrigin.Begin);
                            // Entering Downloading turns speed sampling back on after a transient
                            // error.
                            statsGenerator.SetState(DownloadState.Downloading);
                            await stream.CopyToAsync(
                                output,
                                fileDownloadProgress,
                                cancelToken,
                                pauseToken
                            );
                        }
                    }
                    FinalizeDownload();
                    // fresh is true when this attempt wrote the whole body, either from an empty
                    // start or because the server ignored the range.
                    await new DownloadAnalytics().SendSuccessAnalytics(uri, status, analyticsTotalSize,
                        fileDownloadTime.Elapsed.TotalSeconds, fresh: startRange == 0);
                    return true;
                }
                // Thrown when the download is cancelled.
                catch (TaskCanceledException)
                {
                    // The timer is disposed first so it stops raising snapshots for a download
                    // that is being removed.
                    statsUpdateTimer.Dispose();
                    int attempts = 5;
                    // Up to five tries are made back to back with no delay; the first pass where
                    // both deletes succeed ends the loop.
                    while (attempts-- > 0)
                    {
                        try
                        {
                            File.Delete(path);
                            File.Delete(finalPath);
                            break;
                        }
                        catch { }
                    }
                    return false;
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException)
                {
                    // TransientError turns off speed sampling while the timer keeps reporting, so
                    // the caller sees the error state until the next attempt starts copying.
                    statsGenerator.SetState(DownloadState.TransientError);
                    // Failure analytics are sent only when the exception carries a status code, as
                    // one from EnsureSuccessStatusCode does. Connection and I/O failures are
                    // retried without analytics.
                    if (ex is HttpRequestException { StatusCode: { } errorStatus })
                        await new DownloadAnalytics().SendFailureAnalytics(uri, errorStatus);
                    Console.WriteLine("Connection interrupted... Retrying.");
                    await Task.Delay(1000);
                }
            }

            // Reached when cancellation is seen at the loop check, for example during the
            // one-second wait. Unlike the TaskCanceledException path, this path keeps the temp
            // file.
            statsUpdateTimer.Dispose();
            return false;
        }

        /// <summary>
        /// Returns the temp file's length as the resume offset, or 0 when no temp file exists.
        /// </summary>
        private long GetStartingRange()
        {
            if (!File.Exists(path))
                return 0;

            var file = new FileInfo(path);

            return file.Length;
        }

        private void FinalizeDownload()
        {
            statsGenerator.SetState(DownloadState.Completed);
            // The timer is stopped here, and the Completed snapshot is reported once the file is
            // moved, so no statistics follow it.
            statsUpdateTimer.Dispose();

            // File.Move without an overwrite flag throws when the destination exists, so an
            // existing destination is removed first.
            if (File.Exists(finalPath))
                File.Delete(finalPath);

            // Up to ten move attempts are made, 100 ms apart. If all of them fail, the temp file
            // stays where it is and the last error is thrown, so Download does not report success.
            int attempts = 10;
            while (attempts-- > 0)
            {
                try
                {
                    File.Move(path, finalPath);
                }
                catch when (attempts > 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
            // This last report carries the Completed state and zero speed, since Completed turned
            // sampling off. If no bytes were counted in this run, an empty Pending snapshot is
            // sent instead.
            comprehensiveProgress?.Report(statsGenerator.GetLatestStats());
            Console.WriteLine($"Download finalized {uri}");
        }
    }

    /// <summary>
    /// Turns the byte count written by the download side into snapshots. The lock covers
    /// GetLatestStats only, so timer ticks and the final report do not sample at the same time.
    /// </summary>
    class StatisticsGenerator
    {
        private long totalSize = 0;
        private long offset = 0;
        private readonly string localPath;
        private long lastSize;
        public long CurrentSize { get; set; } = 0;
        private DownloadState currentState = DownloadState.Pending;
        /// <summary>
        /// Recent speed samples in bytes per second, oldest first, capped at throttleTime entries.
        /// </summary>
        private readonly List<double> speedHistory;
        private long throttleTime;
        private DateTime lastTime;
        private readonly Object locker = new Object();
        /// <summary>
        /// Cleared by TransientError and Completed, after which snapshots report zero speed and
        /// lastTime stops advancing.
        /// </summary>
        private bool calculateSpeed = true;

        public StatisticsGenerator(long totalSize, string localPath, int throttleTime = 10)
        {
            this.totalSize = totalSize;
            this.localPath = localPath;
            this.throttleTime = throttleTime;
            speedHistory = new List<double>();
            lastTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The state is stored for every value. Only Downloading, TransientError and Completed
        /// change sampling; PermanentError and Pending leave it as it was.
        /// </summary>
        public void SetState(DownloadState state)
        {
            currentState = state;
            switch (currentState)
            {
                case DownloadState.Downloading:
                    calculateSpeed = true;
                    break;
                case DownloadState.TransientError:
                case DownloadState.Completed:
                    calculateSpeed = false;
                    break;
                case DownloadState.PermanentError:
                    break;
                default:
                    return;
            }
        }

        public void SetTotalSize(long totalSize)
        {
            this.totalSize = totalSize;
        }

        public void SetOffset(long offset)
        {
            this.offset = offset;
        }

        internal Statistics GetLatestStats()
        {
            lock (locker)
            {
                double averageDownload = 0;

                // Before any byte is counted, an empty snapshot is returned with default state
                // Pending, zero sizes and no LocalPath, and lastSize and lastTime are left
                // unchanged.
                if (CurrentSize == 0)
                    return new Statistics();

                if (calculateSpeed)
                {
                    var currentTime = DateTime.UtcNow;
                    var timeElapsed = (currentTime - lastTime).TotalSeconds;

                    if (timeElapsed > 0)
                    {
                        // offset appears on both sides and cancels out, so a sample is the bytes
                        // since the previous snapshot divided by the seconds since the last
                        // sampled tick. For example, 6,000,000 minus 4,000,000 bytes over 0.8 s
                        // gives 2,500,000 B/s.
                        var currentDownload =
                            (CurrentSize - offset - (lastSize - offset)) / timeElapsed;

                        speedHistory.Add(currentDownload);
                        // Keeping at most throttleTime samples makes the speed a moving average;
                        // samples of 1000, 2000 and 3000 average to 2000.
                        if (speedHistory.Count > throttleTime)
                            speedHistory.RemoveAt(0);

                        averageDownload = speedHistory.Average();
                    }

                    // lastTime moves only while sampling is on, so the first sample after sampling
                    // resumes divides by the whole gap since the last sampled tick.
                    lastTime = currentTime;
                }

                lastSize = CurrentSize;
                return new Statistics
                {
                    BytesDownloaded = CurrentSize,
                    TotalBytes = totalSize,
                    SpeedBytesPerSecond = averageDownload,
                    State = currentState,
                    LocalPath = localPath
                };
            }
        }
    }
}
