/*
 * Describes a cancellable job runner with an ID, success flag, progress and status; it is started
 * asynchronously and raises Complete with a message.
 */
using Saturn.Messages;
using Saturn.Models;

namespace Saturn.Interfaces
{
    public interface IJobRunner
    {
        event EventHandler<IMessage> Complete;

        int ID { get; }
        bool Success { get; set; }
        double Progress { get; }
        StatusMessage StatusMessage { get; }

        void Cancel();
        Task StartAsync(CancellationToken token = default);
    }
}
