/*
 * Defines the stages a chunk passes through, the statuses a job can report, and the message that
 * carries one status.
 */
namespace Saturn.Models
{
    public enum ChunkStage
    {
        Start, Download, Extract, Convert, Finished
    }

    public enum Status
    {
        Queued,
        Starting,
        RunningBeforeActions,
        RunningAfterActions,
        BackingUp,
        CheckingForBackups,
        MappingFilesToChunks,
        Configuring,
        CheckingSystemRequirements,
        Scanning,
        FullBuildExtract,
        Migrating,
        DownloadExtractConvert,
        ConnectionInterrupted,
        Failed,
        Cancelled,
        Complete
    }

    /// <summary>
    /// Status defaults to Queued, the first enum value, until it is set.
    /// </summary>
    public class StatusMessage
    {
        public Status Status { get; set; }
    }
}
