namespace SalesAssistant.Deployment;

/// <summary>
/// One holder per installation across processes (the program and the updater): a lock file in
/// .update-state opened with FileShare.None, held until disposed.
/// </summary>
public static class InstallationLock
{
    public static IDisposable? TryAcquire(string root) {
        string path = DeploymentPaths.Resolve(DeploymentPaths.ValidateInstallDirectory(root), ".update-state/installation.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException) {
            return null;
        }
    }
}
