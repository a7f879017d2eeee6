/*
 * Holds what one folder-shortcut job needs: an ID, the path the link will point to, and the folder
 * where the link is placed.
 */
namespace Saturn.Jobs.Shortcuts
{
    public class CreateFolderShortcutJob : Interfaces.IJob
    {
        public int ID { get; set; }
        public string TargetManifestPath { get; set; }
        public string ShortcutFolderPath { get; set; }
        public CreateFolderShortcutJob(int id, string targetManifestPath, string shortcutFolderPath)
        {
            this.ID = id;
            this.TargetManifestPath = targetManifestPath;
            this.ShortcutFolderPath = shortcutFolderPath;
        }
    }
}
