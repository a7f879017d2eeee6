/*
 * Describes an install stage that is set up from its job, with a run check, cache load and save,
 * execution, progress, keyed errors and status. Sub-stages execute and dispose.
 */
using Saturn.Jobs.Install;
using Saturn.Models;

namespace Saturn.Interfaces
{
    public interface IStage
    {
        void Setup(InstallJob job);
        bool ShouldRun();
        void LoadFromCache();
        void SaveToCache();
        Task Execute();
        double Progress { get; }
        System.Collections.Concurrent.ConcurrentDictionary<string, string> Errors { get; }
        StatusMessage StatusMessage();
    }

    public interface ISubStage : IDisposable
    {
        Task Execute();
    }
}
