/*
 * Declares the two file operations, replace and delete, behind an interface.
 */
namespace SalesAssistant.Deployment;

public interface IUpdateFileOperations
{
    void Replace(string source, string destination);
    void Delete(string path);
}
