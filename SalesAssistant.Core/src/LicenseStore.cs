using System.Text;

namespace SalesAssistant.Core;

/// <summary>The installed licence file.</summary>
public static class LicenseStore
{
    public static void Write(string text, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        TrialStateStore.AtomicWrite(path, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Installs a licence left beside the program when it is valid for this device; true when it was copied.</summary>
    public static bool Migrate(string legacyPath, string uuid, string publicKeyXml, string path)
    {
        if (!File.Exists(legacyPath)) return false;
        var text = File.ReadAllText(legacyPath);
        if (DeviceBinding.Verify(text, uuid, publicKeyXml) != DeviceBindingStatus.Allowed) return false;
        Write(text, path);
        return true;
    }
}
