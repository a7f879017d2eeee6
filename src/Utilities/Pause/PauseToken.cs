namespace Saturn.Utilities.Pause
{
    /// <summary>
    /// Pauses and resumes the work that holds its Token.
    /// </summary>
    public class PauseTokenSource
    {
        private volatile TaskCompletionSource? paused;

        public PauseToken Token => new(this);
        public bool IsPaused => paused != null;

        public void Pause()
        {
            Interlocked.CompareExchange(ref paused, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), null);
        }

        public void Resume()
        {
            Interlocked.Exchange(ref paused, null)?.SetResult();
        }

        internal Task WaitWhilePausedAsync(CancellationToken token)
        {
            var current = paused;
            // WaitAsync ends a cancelled wait with TaskCanceledException.
            return current == null ? Task.CompletedTask : current.Task.WaitAsync(token);
        }
    }

    /// <summary>
    /// The default token has no source and never pauses.
    /// </summary>
    public readonly struct PauseToken
    {
        private readonly PauseTokenSource? source;

        public PauseToken(PauseTokenSource source)
        {
            this.source = source;
        }

        public Task WaitWhilePausedAsync(CancellationToken token = default)
        {
            return source?.WaitWhilePausedAsync(token) ?? Task.CompletedTask;
        }
    }

    public static class PausableStreamExtensions
    {
        /// <summary>
        /// Copies buffer by buffer, waiting while paused, and reports the bytes copied so far.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, IProgress<long> progress,
            CancellationToken cancelToken, PauseToken pauseToken)
        {
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancelToken)) > 0)
            {
                await pauseToken.WaitWhilePausedAsync(cancelToken);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                copied += read;
                progress?.Report(copied);
            }
        }
    }
}
