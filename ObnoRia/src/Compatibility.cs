using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>What .NET 8 on Windows gives the installer and .NET Framework or Mono lack.</summary>
internal static class Compatibility
{
    private static bool Mono => Type.GetType("Mono.Runtime") is not null;

#if NETFRAMEWORK
    extension(Application)
    {
        // .NET Framework reads the DPI mode from App.config's DpiAwareness instead.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Environment)
    {
        // Under Mono the process is the runtime's own binary; the running program is ObnoRia.exe.
        public static string? ProcessPath => Mono ? typeof(Program).Assembly.Location : Process.GetCurrentProcess().MainModule?.FileName;
    }
#endif

    /// <summary>Under Mono a program runs in the runtime's process, named by its exe in the command line instead.</summary>
    public static bool IsRunning(string name) => Process.GetProcessesByName(name).Any() || Mono && Directory.EnumerateDirectories("/proc").Any(process =>
    {
        try { return File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0').Any(argument => Path.GetFileName(argument).Equals(name + ".exe", StringComparison.OrdinalIgnoreCase)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    });

    /// <summary>Mono's named mutexes stay inside one process: there an exclusive lock on a file holds the name until exit.</summary>
    public static bool Hold(string name)
    {
        if (!Mono) return true;
        var file = open(Path.Combine(Path.GetTempPath(), $"{name}-{Environment.UserName}.lock"), 0x42 /* O_RDWR | O_CREAT */, 0x180 /* 0600 */);
        return file < 0 || flock(file, 6 /* LOCK_EX | LOCK_NB */) == 0;
    }

    [DllImport("libc")]
    private static extern int open(string path, int flags, int mode);

    [DllImport("libc")]
    private static extern int flock(int file, int operation);
}

#if NETFRAMEWORK
internal enum HighDpiMode { PerMonitorV2 }
#endif
