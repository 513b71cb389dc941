/*
 * Reads the machine UUID over WMI and keeps it in a static cache shared by OpenSession and
 * CheckInstalled. Both pair that UUID with the embedded public key and the license path under
 * local application data. OpenSession returns a LicenseSession directly. CheckInstalled maps I/O,
 * access and timeout exceptions to a DeviceBindingStatus. CheckInstallation handles a missing UUID
 * from file presence alone, tries LicenseStore.Migrate on a device-binding.json beside the
 * executable when no license or marker file exists, and otherwise defers to LicenseSession.Check.
 */
using SalesAssistant.Core;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace SalesAssistant.Desktop;

/// <summary>
/// Creates one checked startup device-binding enforcement session.
/// The strict Win32_ComputerSystemProduct UUIDs are never
/// normalized, trimmed, shortened or adopted from alternate machine identifiers.
/// </summary>
public static class DeviceAccess
{
    private static string? cachedUuid;

    public static LicenseSession OpenSession()
    {
        // A blank UUID still opens a session, but only a non-blank value is cached, so the next
        // call queries WMI again.
        var uuid = cachedUuid ?? SystemUuid() ?? "";
        if (!string.IsNullOrWhiteSpace(uuid))
            cachedUuid = uuid;
        return new LicenseSession(uuid, PublicKey, LicensePath);
    }

    public static string LicensePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalesAssistant", "license.json");

    public static string PublicKey
    {
        get
        {
            // The embedded resource is reread on every access; nothing is cached.
            using var stream = typeof(DeviceAccess).Assembly
                .GetManifestResourceStream("DeviceBindingPublicKey")!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    public static string? SystemUuid()
    {
        try
        {
            // The query runs on a thread-pool task and is waited on for at most 15 seconds; a
            // timeout gives null.
            return Task.Run(ReadSystemUuid).WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public static DeviceBindingStatus CheckInstalled()
    {
        var path = LicensePath;
        try
        {
            // A null result leaves the cache null, so a later call queries again.
            var uuid = cachedUuid ?? (cachedUuid = SystemUuid());
            return CheckInstallation(
                path,
                Path.Combine(AppContext.BaseDirectory, "device-binding.json"),
                uuid,
                PublicKey);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            return DeviceBindingStatus.StorageFailure;
        }
        catch (TimeoutException)
        {
            // A timeout raised during the check maps to ApprovalRequired instead of propagating.
            return DeviceBindingStatus.ApprovalRequired;
        }
    }

    internal static DeviceBindingStatus CheckInstallation(
        string path, string legacyPath, string? uuid, string publicKey)
    {
        // Without a UUID, any of the license file, its ".initialized" marker or the legacy file
        // gives ApprovalRequired; none gives Inactive.
        if (uuid is null)
            return File.Exists(path) || File.Exists(path + ".initialized")
                || File.Exists(legacyPath) ? DeviceBindingStatus.ApprovalRequired
                                           : DeviceBindingStatus.Inactive;
        // The legacy file is tried only when neither the license nor its marker exists, and a
        // false Migrate result gives StorageFailure.
        if (!File.Exists(path) && !File.Exists(path + ".initialized") && File.Exists(legacyPath) &&
            !LicenseStore.Migrate(legacyPath, uuid, publicKey, path))
            return DeviceBindingStatus.StorageFailure;
        return new LicenseSession(uuid, publicKey, path).Check().Status;
    }

    private static string? ReadSystemUuid()
    {
        dynamic? locator = null;
        dynamic? service = null;
        dynamic? products = null;
        try
        {
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType is null)
                return null;
            locator = Activator.CreateInstance(locatorType)!;
            service = locator.ConnectServer(".", @"root\cimv2");
            // Level 3 is WMI's Impersonate level.
            service.Security_.ImpersonationLevel = 3;
            products = service.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct", "WQL", 0);
            // The first product's UUID is returned; the finally block releases its COM wrappers
            // before the return completes.
            foreach (var productObject in products)
            {
                dynamic product = productObject;
                dynamic? properties = null;
                dynamic? uuidProperty = null;
                try
                {
                    properties = product.Properties_;
                    uuidProperty = properties.Item("UUID");
                    return (string?)uuidProperty.Value;
                }
                finally
                {
                    Release(uuidProperty);
                    Release(properties);
                    Release(productObject);
                }
            }
        }
        catch (Exception)
        {
            // Any COM or WMI failure gives null.
            return null;
        }
        finally
        {
            Release(products);
            Release(service);
            Release(locator);
        }
        return null;
    }

    private static void Release(object? item)
    {
        // Null and non-COM values are skipped.
        if (item is not null && Marshal.IsComObject(item))
            Marshal.FinalReleaseComObject(item);
    }
}
