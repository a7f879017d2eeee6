/*
 * Drives one install on a thread that the constructor creates and StartAsync starts. Execute runs
 * the pre-install actions, starts extraction, downloads every chunk marked IsDownload under a
 * semaphore of ThottlerLimit slots, waits for extraction, then runs the post stages unless
 * cancelled. Downloads and ExtractSubStage share each chunk's State.
 */
using Buildr.Proto.Protocols;
using Saturn.Downloader;
using Saturn.Downloader.Models;
using Saturn.Interfaces;
using Saturn.Jobs.Install.CustomActions;
using Saturn.Jobs.Install.MainSubStages;
using Saturn.Messages;
using Saturn.Messages.Core;
using Saturn.Models;
using Saturn.Utilities.Extensions;

namespace Saturn.Jobs.Install;

/// <summary>
/// Runs one install job on its own thread: pre-install actions, chunk downloads alongside their
/// extraction, then the post-install actions, and raises Complete once.
/// </summary>
public class InstallJobRunner : IJobRunner
{
    private readonly Thread thread;
    private readonly CancellationTokenSource cancelSource = new();
    private ExtractSubStage? extractSubStage;
    public InstallJob Job;

    public int ID { get; }
    public bool Success { get; set; }
    /// <summary>
    /// The fraction extracted, 0 before extraction exists or while its total is 0; for example 3 of
    /// 12 gives 0.25.
    /// </summary>
    public double Progress => extractSubStage is { TotalCount: > 0 } extract ? (double)extract.CurrentCount / extract.TotalCount : 0;
    public StatusMessage StatusMessage { get; set; }
    public event EventHandler<IMessage> Complete;

    public InstallJobRunner(InstallJob job)
    {
        Job = job;
        ID = job.ID;
        // The job's CancelToken comes from this runner's source, so Cancel reaches everything that
        // reads Job.CancelToken, the downloads included.
        job.CancelToken = cancelSource.Token;
        thread = new Thread(Execute);
    }

    public void Cancel()
    {
        cancelSource.Cancel();
    }

    /// <summary>
    /// Returns as soon as the thread starts; callers wait for the Complete event.
    /// </summary>
    public Task StartAsync(CancellationToken token = default)
    {
        thread.Start();
        return Task.CompletedTask;
    }

    public void Execute()
    {
        RunActions(InstallStage.PreInstall);

        // Assigned before the downloads begin so Progress can report; the using disposes the
        // sub-stage when Execute returns.
        using var extract = extractSubStage = new ExtractSubStage(Job);
        var chunksToDownload = Job.InboundChunks.Where(q => q.IsDownload).ToList();
        chunksToDownload.ForEach(q => q.State = ChunkStage.Download);

        var extraction = extract.Execute();
        // Each download holds one slot for its whole run; WaitAll blocks this thread until every
        // download has ended.
        using var throttler = new SemaphoreSlim(Job.ThottlerLimit);
        Task.WaitAll(chunksToDownload.Select(chunk => DownloadChunk(chunk, throttler)).ToArray());

        try
        {
            // An extraction ended by cancellation is swallowed so Complete is still raised; any
            // other failure leaves Execute without raising it.
            extraction.Wait();
        }
        catch (AggregateException e) when (e.InnerException is OperationCanceledException)
        {
        }

        var cancelled = Job.CancelToken.IsCancellationRequested;
        if (!cancelled)
        {
            // A cancelled install skips all three post stages but still reports Complete with
            // Status false.
            RunActions(InstallStage.PostInstall);
            RunActions(InstallStage.PostProtectedPostContent);
            RunActions(InstallStage.PackCleanup);
        }

        Success = !cancelled && extract.ErrorCount == 0;
        Complete?.Invoke(this, new ResponseMessage<InstallResponseMessage>(new InstallResponseMessage { Status = Success }, true, Job.ID));
    }

    /// <summary>
    /// A finished chunk goes on to Extract; a failed or cancelled one goes back to Start, so the
    /// extraction loop can end.
    /// </summary>
    private async Task DownloadChunk(InboundChunk chunk, SemaphoreSlim throttler)
    {
        await throttler.WaitAsync();
        var downloaded = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(chunk.LocalPath)));
            var progress = new Progress<Statistics>(s =>
            {
                if (!Job.CancelToken.IsCancellationRequested)
                    Console.WriteLine(Path.GetFileName(chunk.LocalPath) + ": " + s);
            });
            downloaded = await new FileDownloader(new Uri(chunk.Url), chunk.LocalPath, Job.CancelToken, Job.PauseToken, progress).Download();
        }
        catch (Exception e)
        {
            Console.WriteLine("Couldn't download " + chunk.Url);
            Console.WriteLine(e);
        }
        finally
        {
            // downloaded stays false when Download throws or returns false, so both cases put the
            // chunk back to Start and free the slot.
            chunk.State = downloaded ? ChunkStage.Extract : ChunkStage.Start;
            throttler.Release();
        }
    }

    /// <summary>
    /// Gathers the stage's actions as the uninstall runner does (slug, simulator abbreviation,
    /// platform base), plus those the product names in CustomActions.
    /// </summary>
    public void RunActions(InstallStage stage)
    {
        // An action class that matches more than one of the four queries is instantiated and run
        // once per match, in the order slug, simulator, platform, name; an exception from
        // OnInstall stops the remaining actions.
        var customInstallActions = ProductSelectorHelper
            .GetAllInstallActions()
            .FilterBySlug(Job.Product.Slug)
            .FilterByInstallStage(stage)
            .Instantiate();

        customInstallActions.AddRange(ProductSelectorHelper
            .GetAllInstallActions()
            .FilterBySimulatorSlug(Job.Simulator.Abbreviation)
            .FilterByInstallStage(stage)
            .Instantiate());

        customInstallActions.AddRange(ProductSelectorHelper
            .GetAllInstallActions()
            .FilterByPlatformSlug(Job.Simulator.Base)
            .FilterByInstallStage(stage)
            .Instantiate());

        customInstallActions.AddRange(ProductSelectorHelper
            .GetAllInstallActions()
            .FilterByName(Job.Product.CustomActions)
            .FilterByInstallStage(stage)
            .Instantiate());

        foreach (var action in customInstallActions)
        {
            action.OnInstall(Job);
        }
    }
}
