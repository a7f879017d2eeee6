namespace Saturn.Messages.Core
{
    /// <summary>
    /// An error that relates to an action the user has taken. The 
    /// UI should in theory receive these messages so that users can
    /// acknowledge a job that hasn't been queued and took some input from the user
    /// 
    /// The UI is expected to receive the error in the 
    /// SaturnResponse component under Messages list
    /// </summary>
    public enum JobErrors
    {
        /// <summary>
        /// NoError must stay 0 so that a default value means success. The numbers are ordinal, so
        /// new entries belong at the end.
        /// </summary>
        NoError = 0,
        ManifestDoesntExist,
        CantReadManifest,
        OutdatedClient,
        ProductSlugInvalid,
        JobDoesntExist,
        JobCantBePaused,
        JobCantBeCancelled,
        InstallExceedsDiskLimit,
        InstallExceedsBackupDirectoryLimit,
        JobWasQueued,
        SymlinkFailed
    }
}
