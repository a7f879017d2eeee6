/*
 * Payloads for ResponseMessage: install and uninstall report a Status flag, and a folder shortcut
 * reports a JobErrors value.
 */
namespace Saturn.Messages.Core
{
    public class CreateFolderShortcutResponseMessage
    {
        public JobErrors Error { get; set; }

        public CreateFolderShortcutResponseMessage(JobErrors error)
        {
            Error = error;
        }
    }

    public class UninstallResponseMessage
    {
        public bool Status { get; set; }
    }

    public class InstallResponseMessage
    {
        public bool Status { get; set; }
    }
}
