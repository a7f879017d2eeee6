/*
 * Holds one install's inputs from the job file together with its control tokens: the runner sets
 * CancelToken, and PauseToken comes from a private source that Pause and Resume drive.
 */
using Buildr.Proto.Protocols;
using Saturn.Interfaces;
using Saturn.Models;
using Saturn.Utilities.Pause;

namespace Saturn.Jobs.Install
{
    public class InstallJob : IPausableJob
    {
        private readonly PauseTokenSource pauseSource = new();

        public int ID { get; set; }
        public Product Product { get; set; }
        public Simulator Simulator { get; set; }
        public InstallType InstallType { get; set; }
        public string TargetPath { get; set; }
        public string CachePath { get; set; }
        /// <summary>
        /// Downloads at once; extraction takes twice this many, so 0 would stop it for good.
        /// </summary>
        public int ThottlerLimit { get; set; } = 4;
        public List<ChunkFile> RequiredFiles { get; set; } = new();
        public List<InboundChunk> InboundChunks { get; set; } = new();
        public CancellationToken CancelToken { get; set; }
        public TimingAnalytics Timing { get; set; } = new();
        public PauseToken PauseToken { get; set; }

        public InstallJob()
        {
            // Every token read from pauseSource refers to that same source, so this stored copy
            // pauses and resumes with the methods below.
            PauseToken = pauseSource.Token;
        }

        public void Pause() => pauseSource.Pause();

        public void Resume() => pauseSource.Resume();
    }
}
