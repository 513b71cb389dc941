/*
 * Supplies what the licence check needs on this machine: the installed licence path, the public
 * key embedded in the assembly, and the hardware UUID read through WMI by late-bound COM calls.
 * The UUID read runs on a worker thread with a 15-second limit and is cached for the process once
 * obtained. CheckInstalled is the startup gate. It migrates a licence found beside the executable
 * when none is installed, applies a size limit, and otherwise defers to the session's own check.
 */
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using SalesAssistant.Core;
using System.Reflection;
using System.Text.Json;

namespace SalesAssistant.Desktop;

/// <summary>
/// Device binding for the licence: the licence file location, the embedded public key and the machine's hardware UUID.
/// </summary>
public static class DeviceAccess{
    private const string PublicKeyResource="DeviceBindingPublicKey";
    private const string WmiNamespace="root\\cimv2";
    private const string WmiQuery="SELECT UUID FROM Win32_ComputerSystemProduct";
    private const string WmiProperty="UUID";

    /// <summary>
    /// Filled once a UUID is read, so later sessions skip the WMI query.
    /// </summary>
    private static string? cachedUuid;

    public static LicenseSession OpenSession(){
        // Only a non-blank UUID is cached; without one, the session gets an empty string.
        string? uuid=cachedUuid??SystemUuid();
        if(!string.IsNullOrWhiteSpace(uuid)) cachedUuid=uuid;

        return new(uuid??string.Empty,PublicKey,LicensePath);
    }

    public static string LicensePath=>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalesAssistant","license.json");

    public static string PublicKey{
        get{
            using(var s=typeof(DeviceAccess).Assembly.GetManifestResourceStream(PublicKeyResource)!)
            using(var r=new StreamReader(s))return r.ReadToEnd();
        }
    }

    public static string? SystemUuid(){
        try{
            // The wait is not cancelled on timeout: the worker keeps running while the caller gets
            // null.
            return Task.Run(ReadSystemUuid).WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
        }catch(TimeoutException){
            return null;//上层映射为inconclusive，禁锁死
        }
    }

    /// <summary>The startup device gate: migrates a licence file found beside the executable when none is installed,
    /// then reports the binding status of the installed licence.</summary>
    public static DeviceBindingStatus CheckInstalled(){
        string path=LicensePath;
        try{
            string? uuid=cachedUuid??=SystemUuid();

            // Without a UUID no licence can be matched, so the device is reported invalid.
            if(uuid is null) return DeviceBindingStatus.InvalidDevice;

            if(!File.Exists(path))
                LicenseStore.Migrate(Path.Combine(AppContext.BaseDirectory,"device-binding.json"),uuid,PublicKey,path);

            if(!File.Exists(path)) return DeviceBindingStatus.MissingBinding;

            // Files over 16 KiB count as an invalid binding without being checked.
            if(new FileInfo(path).Length>16384) return DeviceBindingStatus.InvalidBinding;

            return OpenSession().Check().Status;
        }catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or System.Security.SecurityException){
            return DeviceBindingStatus.InvalidBinding;
        }catch(TimeoutException){
            return DeviceBindingStatus.InvalidDevice;
        }
    }

    private static string? ReadSystemUuid(){
        object? locator=null;
        object? service=null;
        object? query=null;
        try{
            Type? locatorType=Type.GetTypeFromProgID("WbemScripting.SWbemLocator");

            if(locatorType is null) return null;

            locator=Activator.CreateInstance(locatorType);
            service=((dynamic)locator!).ConnectServer(".",WmiNamespace);
            ((dynamic)service!).Security_.ImpersonationLevel=3;//impersonate

            query=((dynamic)service!).ExecQuery(WmiQuery,"WQL",0);

            // Only the first result's UUID is returned.
            foreach(object item in (IEnumerable)query!){
                object? properties=null;
                object? property=null;
                try{
                    properties=((dynamic)item).Properties_;
                    property=((dynamic)properties!).Item(WmiProperty);
                    return (string?)((dynamic)property!).Value;
                }finally{
                    Release(property);
                    Release(properties);
                    Release(item);
                }
            }

            return null;
        }catch(Exception){
            return null;
        }finally{
            Release(query);
            Release(service);
            Release(locator);
        }
    }

    private static void Release(object? item){
        // FinalReleaseComObject drops every reference count on the wrapper, so none of these
        // objects may be used after release.
        if(item is not null&&Marshal.IsComObject(item))Marshal.FinalReleaseComObject(item);
    }
}

