// Example of the launcher's update job: Update FEED PUBLIC_KEY.pem BOOTSTRAP_FOLDER CLIENT_FOLDER
using Belvevik;

if (args.Length != 4)
{
    Console.Error.WriteLine("Uso: Update FEED CLAVE_PUBLICA.pem CARPETA_BOOTSTRAP CARPETA_CLIENTE");
    return 2;
}
using var gate = new LauncherInstanceGate(@"Local\BelvevikLauncher");
if (!gate.Acquired)
{
    Console.Error.WriteLine("Belvevik Launcher ya se está ejecutando.");
    return 1;
}
try
{
    // Development mode accepts http on 127.0.0.1, where the README serves the feed.
    using var updater = new Updater(File.ReadAllText(args[1]), new Uri(args[0]), args[2], development: true);
    // The gate's mutex belongs to this thread, so the update is waited for here rather than awaited.
    var result = updater.Apply(args[3], new Printer(), CancellationToken.None).GetAwaiter().GetResult();
    Console.WriteLine($"Versión {result.Version}: {result.Repaired} archivos reparados{(result.Offline ? ", sin conexión" : "")}.");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

sealed class Printer : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine(value.Total > 0 ? $"{value.Message} ({value.Done}/{value.Total})" : value.Message);
}
