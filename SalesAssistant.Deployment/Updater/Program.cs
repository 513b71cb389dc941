/*
 * Runs an update from the console. It reads the install folder and the package path from the
 * arguments and loads the embedded update public key. It then either rolls back an interrupted
 * update or checks and applies a package. Recovery takes precedence, so a package given while
 * recovery is pending is not applied in that run. Any exception ends with its message on standard
 * error and exit code 1.
 */
using System.Reflection;
using System.Text;
using SalesAssistant.Deployment;

// Started by the program as updater/SalesAssistant.Updater.exe --install-dir <folder>: recovers an
// interrupted update, or checks and applies the update package given as argument (or asked for).
Console.OutputEncoding = Encoding.UTF8;
string? installDirectory = null, package = null;
for (int i = 0; i < args.Length; i++) {
    // Any argument other than the option and its value becomes the package, and the last one wins.
    if (args[i] == "--install-dir" && i + 1 < args.Length) installDirectory = args[++i];
    else package = args[i];
}
installDirectory ??= Path.Combine(AppContext.BaseDirectory, "..");
string publicKeyXml;
using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey")!)) publicKeyXml = reader.ReadToEnd();
var engine = new UpdateEngine(publicKeyXml);
try {
    if (UpdateEngine.HasPendingRecovery(installDirectory)) {
        engine.Recover(installDirectory);
        Console.WriteLine("The interrupted update was rolled back; the previous version is restored. / 上次更新已回滚，旧程序已恢复。");
        return 0;
    }
    if (package == null) {
        Console.Write("Update package / 更新包: ");
        package = Console.ReadLine()?.Trim('"', ' ') ?? "";
    }
    UpdateManifest manifest = engine.CheckPackage(installDirectory, package);
    Console.WriteLine(manifest.FromBuild + " → " + manifest.ToBuild);
    engine.Apply(installDirectory, package, new ConsoleProgress());
    return 0;
} catch (Exception ex) {
    Console.Error.WriteLine(ex.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine(value.Percent + "% " + value.Message);
}
