/*
 * Applies update file changes on disk: atomic replacement through the engine, and deletion that
 * refuses links and skips absent files.
 */
namespace SalesAssistant.Deployment;

public sealed class UpdateFileOperations : IUpdateFileOperations
{
    public void Replace(string source, string destination) => UpdateEngine.AtomicCopy(source, destination);

    public void Delete(string path) {
        DeploymentPaths.RejectReparsePoints(path);
        if (File.Exists(path)) File.Delete(path);
    }
}
