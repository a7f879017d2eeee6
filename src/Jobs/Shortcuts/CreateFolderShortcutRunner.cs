/*
 * Runs one folder-shortcut job on its own thread. StartAsync starts that thread and returns a
 * finished task at once, so callers must wait for Complete to learn the outcome. Execute names the
 * link after the last segment of the target path and places it in the shortcut folder. A directory
 * already at that spot is deleted first, and if that fails the job stops there. The job ends by
 * raising Complete with NoError or SymlinkFailed, tagged with the job ID.
 */
using Talmevik.Utilities;
using Saturn.Interfaces;
using Saturn.Messages;
using Saturn.Messages.Core;
using Saturn.Models;
using Saturn.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Saturn.Jobs.Shortcuts
{
    public class CreateFolderShortcutRunner : IJobRunner
    {
        public event EventHandler<IMessage> Complete;

        public int ID { get; }
        public bool Success { get; set; }
        public double Progress { get; }
        public StatusMessage StatusMessage { get; }

        private CreateFolderShortcutJob Job { get; set; }

        private readonly Thread thread;

        public CreateFolderShortcutRunner(CreateFolderShortcutJob job)
        {
            this.Job = job;
            this.ID = job.ID;
            // The thread is created once, and Thread.Start throws if called again, so each runner
            // can be started only once.
            this.thread = new Thread(this.Execute);
        }

        public void Cancel()
        {
        }

        public Task StartAsync(CancellationToken token = default)
        {
            this.thread.Start();
            return Task.CompletedTask;
        }

        public void Execute()
        {
            string manifestPath = this.Job.TargetManifestPath;
            // A trailing separator is dropped first, so GetFileName takes the folder's own name.
            var folderToCreateSymlinkTo = Path.GetFileName(Path.TrimEndingDirectorySeparator(manifestPath));
            // For example, target C:\Games\Foo\ and shortcut folder D:\Links give the link
            // D:\Links\Foo.
            var newShortcutPath = Path.Join(this.Job.ShortcutFolderPath, folderToCreateSymlinkTo);

            if (Directory.Exists(newShortcutPath))
            {
                try
                {
                    // The delete is not recursive, so a folder with contents there throws and ends
                    // the job in the catch below.
                    Directory.Delete(newShortcutPath);
                    Program.Verbose($"Deleted existing symlink {newShortcutPath}");
                }
                catch (Exception)
                {
                    ConsoleHelper.Info($"Couldn't delete {newShortcutPath}, it probably isn't a symlink.");
                    // Success stays false, and no link is created on this path.
                    this.Complete?.Invoke(this, new ResponseMessage<CreateFolderShortcutResponseMessage>(new(JobErrors.SymlinkFailed), true, this.Job.ID));
                    return;
                }
            }

            ConsoleHelper.Info($"Creating symlink to {manifestPath}");

            try
            {
                ConsoleHelper.Info($"Creating symlink {newShortcutPath} - {manifestPath}");
                // The link path goes first and the target second.
                SymLink.Create(newShortcutPath, manifestPath);

                ConsoleHelper.Success("Symlink completed successfully.");
                // Success is set before Complete fires, so handlers see it.
                this.Success = true;
                this.Complete?.Invoke(this, new ResponseMessage<CreateFolderShortcutResponseMessage>(new(JobErrors.NoError), true, this.Job.ID));
            }
            catch (Exception ex)
            {
                ConsoleHelper.Error($"Couldn't create symlink ({newShortcutPath}, {manifestPath})");
                Console.WriteLine(ex);
                // Success is cleared only after handlers run, so a true value set just before a
                // throw is still what they see.
                this.Complete?.Invoke(this, new ResponseMessage<CreateFolderShortcutResponseMessage>(new(JobErrors.SymlinkFailed), true, this.Job.ID));
                this.Success = false;
            }
        }
    }
}
