/*
 * Gives jobs a settable integer ID, and gives pausable ones pause, resume and a pause token.
 */
namespace Saturn.Interfaces
{
    public interface IJob
    {
        int ID { get; set; }
    }

    public interface IPausableJob : IJob
    {
        void Pause();
        void Resume();
        Utilities.Pause.PauseToken PauseToken { get; set; }
    }
}
