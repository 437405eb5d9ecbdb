// Stand-in for the Belvevik launcher, which is not part of this project: a process named BelvevikLauncher
// that opens a window titled "Belvevik Launcher" and does nothing more. The installer embeds it as its payload.
internal static class Program
{
    [STAThread]
    static void Main() => Application.Run(new Form { Text = "Belvevik Launcher" });
}
