/*
 * Runs a line-based command loop on standard input. install, uninstall and shortcut load a job
 * from a JSON file, register its runner by ID and start it; pause, resume and cancel act on a
 * registered ID. Errors and usage come back as one line, and the process exits once input ends and
 * every started job has completed.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Saturn.Interfaces;
using Saturn.Jobs.Install;
using Saturn.Jobs.Shortcuts;
using Saturn.Jobs.Uninstall;
using Saturn.Messages.Core;

namespace Saturn
{
    /// <summary>
    /// Reads commands from standard input, one a line, starts each job's runner and prints every
    /// Complete message as one JSON line.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: install|uninstall|shortcut <job file> | pause|resume|cancel <job id>";
        private static bool verbose;
        private static readonly ConcurrentDictionary<int, (IJob Job, IJobRunner Runner)> running = new();
        private static readonly List<Task> completions = new();

        public static void Verbose(string message)
        {
            if (verbose)
                Console.WriteLine(message);
        }

        public static void Main(string[] args)
        {
            verbose = args.Contains("--verbose");

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most two parts, so spaces inside the job file path survive, e.g. "install
                // C:\My Jobs\a.json" gives "install" and "C:\My Jobs\a.json".
                var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;

                // A command without an argument gets usage; an unknown command with an argument
                // gets it too.
                var answer = parts.Length < 2 ? Usage : parts[0] switch
                {
                    "install" => Start(parts[1], (InstallJob job) => new InstallJobRunner(job)),
                    "uninstall" => Start(parts[1], (UninstallJob job) => new UninstallJobRunner(job)),
                    "shortcut" => Start(parts[1], (CreateFolderShortcutJob job) => new CreateFolderShortcutRunner(job)),
                    "pause" or "resume" or "cancel" => Act(parts[0], parts[1]),
                    _ => Usage
                };
                if (answer != null)
                    Console.WriteLine(answer);
            }

            // Also waits for jobs still running when input ended.
            Task.WaitAll(completions.ToArray());
        }

        private static string? Start<T>(string jobFile, Func<T, IJobRunner> createRunner) where T : IJob
        {
            if (!File.Exists(jobFile))
                return JobErrors.ManifestDoesntExist.ToString();

            T job;
            try
            {
                // Invalid JSON becomes CantReadManifest; a JSON null deserializes to null and is
                // caught by the next check.
                job = JsonConvert.DeserializeObject<T>(File.ReadAllText(jobFile));
            }
            catch (Exception)
            {
                return JobErrors.CantReadManifest.ToString();
            }

            if (job == null)
                return JobErrors.CantReadManifest.ToString();

            var runner = createRunner(job);
            var completion = new TaskCompletionSource();
            // Runs on the runner's thread: it unregisters the job, so later pause or cancel
            // commands get JobDoesntExist, prints the message, and releases Main's final wait.
            runner.Complete += (_, message) =>
            {
                running.TryRemove(runner.ID, out var _);
                Console.WriteLine(JsonConvert.SerializeObject(message));
                completion.TrySetResult();
            };
            // Registered before starting, so Complete cannot fire before the entry exists; a job
            // reusing a live ID replaces that entry.
            running[runner.ID] = (job, runner);
            completions.Add(completion.Task);
            runner.StartAsync();
            return null;
        }

        private static string? Act(string command, string id)
        {
            if (!int.TryParse(id, out var jobId) || !running.TryGetValue(jobId, out var entry))
                return JobErrors.JobDoesntExist.ToString();

            if (command == "cancel")
            {
                entry.Runner.Cancel();
                return null;
            }

            // Pause and resume go to the job, and only IPausableJob jobs accept them, InstallJob
            // among them.
            if (entry.Job is not IPausableJob pausable)
                return JobErrors.JobCantBePaused.ToString();

            if (command == "pause")
                pausable.Pause();
            else
                pausable.Resume();
            return null;
        }
    }
}
