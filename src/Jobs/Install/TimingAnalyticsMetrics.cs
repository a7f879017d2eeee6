/*
 * Names the timed phases of an install, numbered from TargetScan at 0 up to TotalTime at 7.
 */
using Newtonsoft.Json;

using Saturn.Analytics;

namespace Saturn.Jobs.Install{
    public enum TimingAnalyticsMetrics
    {
        TargetScan = 0,
        DownloadTime,
        ExtractTime,
        ConvertTime,
        ActionsTime,
        BackupFilesTime,
        CleanupTime,
        TotalTime
    }
}
