/*
 * Checks paths before the updater touches them: the install root is normalised, relative paths are
 * validated segment by segment, and Resolve refuses any link between the root and the target.
 */
namespace SalesAssistant.Deployment;

/// <summary>Paths inside an installation: relative paths use '/', never leave the root and pass no link.</summary>
public static class DeploymentPaths
{
    public static string ValidateInstallDirectory(string directory) {
        // Trimming the trailing separator makes root.Length match the folder itself, which the
        // loop in Resolve compares against.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Installation folder not found: " + root);
        return root;
    }

    public static string Resolve(string root, string relativePath) {
        ValidateRelativePath(relativePath);
        string path = Path.GetFullPath(Path.Combine(root, relativePath));
        // Walks from the target up through each parent longer than the root, so the root itself is
        // not checked for links.
        for (string part = path; part.Length > root.Length; part = Path.GetDirectoryName(part)!) RejectReparsePoints(part);
        return path;
    }

    public static void ValidateRelativePath(string path) {
        if (!ValidRelativePath(path)) throw new InvalidDataException("Invalid path in the update: " + path);
    }

    /// <summary>A program file: not the update state and not user data (libraries, their backups, a licence beside the program).</summary>
    public static bool IsDeploymentFile(string? path) => path != null && ValidRelativePath(path)
        && !(path + "/").StartsWith(".update-state/", StringComparison.OrdinalIgnoreCase)
        && !path.Contains(".salesdb", StringComparison.OrdinalIgnoreCase) && !path.Equals("device-binding.json", StringComparison.OrdinalIgnoreCase);

    public static void RejectReparsePoints(string path) {
        FileAttributes attributes = new FileInfo(path).Attributes;
        // An attribute value of -1 is treated as a missing path, so targets not yet created pass.
        if ((int)attributes != -1 && attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Links are not allowed in the installation: " + path);
    }

    /// <summary>
    /// Segments must be non-empty and may not end in a dot or a space, so "a//b", ".." and "x/."
    /// all fail; backslashes and colons are rejected, which leaves '/' as the only separator.
    /// </summary>
    private static bool ValidRelativePath(string path) => path.Length is > 0 and <= 260
        && path.Split('/').All(part => part.Length > 0 && !part.EndsWith('.') && !part.EndsWith(' ') && !part.Any(c => char.IsControl(c) || "\\:*?\"<>|".Contains(c)));
}
