/// <summary>
/// Sets process-wide WinForms defaults before any window exists: visual styles, GDI+ text
/// rendering, per-monitor DPI awareness.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
