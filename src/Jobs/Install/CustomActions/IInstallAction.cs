/*
 * Pairs a custom action's install hook with its uninstall hook, and each hook receives its job.
 */
using Saturn.Jobs.Install;
using Saturn.Jobs.Uninstall;

namespace Saturn.Jobs.Install.CustomActions{
    public interface IInstallAction {
        public void OnInstall(InstallJob job);
        public void OnUninstall(UninstallJob Job);
    }
}
