/*
 * Decides whether Act import is enabled by reading app-build.json beside the executable, and
 * reports off for a missing, oversized or malformed file.
 */
using System.IO;
using System.Text.Json;

namespace SalesAssistant.Desktop;

internal static class BuildFeatures
{
    /// <summary>
    /// Reads the file again on every access; nothing is cached.
    /// </summary>
    internal static bool ActImportEnabled => ReadActImportEnabled(Path.Combine(AppContext.BaseDirectory, "app-build.json"));

    internal static bool ReadActImportEnabled(string path)
    {
        try
        {
            // Files over 16 KB are rejected before parsing.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // An explicit flag overrides the BuildId check; only JSON true enables, so a string
            // "true" counts as off.
            if (root.TryGetProperty("ActImportEnabled", out var flag)) return flag.ValueKind == JsonValueKind.True;
            // Without the flag, only this exact BuildId enables the feature; a non-string BuildId
            // makes GetString throw InvalidOperationException, which is caught and read as off.
            return root.TryGetProperty("BuildId", out var id) && id.GetString() == "1.1.1-20261027.ACT1";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
    }
}
