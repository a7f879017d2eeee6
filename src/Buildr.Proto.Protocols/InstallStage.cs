namespace Buildr.Proto.Protocols
{
    /// <summary>
    /// When a custom action runs. The uninstall side reuses the install stages under its own names.
    /// </summary>
    public enum InstallStage
    {
        Disabled = 0,
        PreInstall,
        PostInstall,
        PackCleanup,
        PostProtectedPostContent,
        PreUninstall = PreInstall,
        PostUninstall = PostInstall
    }
}
