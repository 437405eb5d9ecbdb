using System.Diagnostics;
using System.Reflection;
using Belvevik.UI;
using Microsoft.Win32;
using WScriptShell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The installer as ObnoRia.exe joins it, in the temporary home that mono.runsettings sets.</summary>
public class InstallerTests : IDisposable
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvevikLauncher";
    static readonly string Setup = typeof(SetupForm).Assembly.Location;
    readonly string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BelvevikLauncher");
    readonly string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Belvevik.lnk");
    // Mono has no Programs folder, so the menu shortcut lands in the working folder.
    readonly string menu = Path.Combine(Directory.CreateDirectory("/tmp/belvevik-tests/work").FullName, "Belvevik.lnk");

    public InstallerTests()
    {
        Assert.StartsWith("/tmp/belvevik-tests/", install);
        Environment.CurrentDirectory = Path.GetDirectoryName(menu)!;
        Dispose();
    }

    public void Dispose()
    {
        Run("pkill", "-f \"BelvevikLauncher.exe|BelvevikUninstall-|ObnoRia.exe$\"");
        if (Directory.Exists(install)) Directory.Delete(install, true);
        File.Delete(desktop);
        File.Delete(menu);
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) { Application.DoEvents(); Thread.Sleep(100); }
        Assert.True(condition());
    }

    static T Field<T>(SetupForm form, string name) => (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Clicks the action button and returns the message it ends with.</summary>
    static string Click(SetupForm form)
    {
        form.Show();
        var task = (Task)typeof(SetupForm).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!;
        WaitFor(() => task.IsCompleted);
        return Field<Label>(form, "message").Text;
    }

    static string Target(string shortcut) => new Shell().CreateShortcut(shortcut).TargetPath;

    [Fact]
    public void Install_then_open_the_launcher_and_refuse_while_it_runs()
    {
        using var form = new SetupForm(false);
        Assert.StartsWith("Instalación completada", Click(form));

        Assert.Equal(["BelvevikLauncher.exe", "ObnoRia.exe", "bootstrap/stable.json", "installed-files.json"],
            Directory.GetFiles(install, "*", SearchOption.AllDirectories).Select(f => f.Substring(install.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Path.Combine(install, "ObnoRia.exe")));
        Assert.Equal(Path.Combine(install, "BelvevikLauncher.exe"), Target(menu));
        Assert.Equal(Path.Combine(install, "BelvevikLauncher.exe"), Target(desktop));
        using (var key = Registry.CurrentUser.OpenSubKey(Key)!)
        {
            Assert.Equal("Belvevik Launcher", key.GetValue("DisplayName"));
            Assert.Equal(install, key.GetValue("InstallLocation"));
            Assert.Equal($"\"{install}/ObnoRia.exe\" --uninstall", key.GetValue("UninstallString"));
            Assert.Equal(1, key.GetValue("NoModify"));
        }

        var open = form.Controls.OfType<BrandButton>().Single(b => b.Text == "Abrir Belvevik");
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(open, [EventArgs.Empty]);
        Assert.True(form.IsDisposed);
        WaitFor(() => Compatibility.IsRunning("BelvevikLauncher"));

        File.Delete(desktop);
        using var again = new SetupForm(false);
        Assert.Equal("Cierra Belvevik Launcher y vuelve a intentarlo.", Click(again));
        Assert.False(File.Exists(desktop));
    }

    [Fact]
    public void Without_the_desktop_box_only_the_menu_shortcut_is_made()
    {
        using var form = new SetupForm(false);
        Field<CheckBox>(form, "shortcut").Checked = false;
        Click(form);

        Assert.True(File.Exists(menu));
        Assert.False(File.Exists(desktop));
    }

    [Fact]
    public void Uninstall_relaunches_from_temp_and_removes_only_what_it_placed()
    {
        using (var form = new SetupForm(false)) Click(form);
        File.WriteAllText(Path.Combine(install, "user.ini"), "mine");
        var elsewhere = new Shell().CreateShortcut(desktop);
        elsewhere.TargetPath = "/opt/Other/BelvevikLauncher.exe";
        elsewhere.Save();

        // The registry's UninstallString: the installed copy starts a copy from the temp folder and exits.
        var uninstall = Process.Start("mono", $"\"{install}/ObnoRia.exe\" --uninstall")!;
        Assert.True(uninstall.WaitForExit(20000));
        Assert.Equal(0, uninstall.ExitCode);
        WaitFor(() => Run("pgrep", "-f \"BelvevikUninstall-.*exe --uninstall\"") != "");
        Run("pkill", "-f BelvevikUninstall-");
        foreach (var copy in Directory.GetFiles(Path.GetTempPath(), "BelvevikUninstall-*.exe")) File.Delete(copy);

        using var remove = new SetupForm(true);
        Assert.Equal("Launcher desinstalado. Tu carpeta del juego se ha conservado.", Click(remove));

        Assert.Equal([Path.Combine(install, "user.ini")], Directory.GetFiles(install, "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(menu));
        Assert.Equal("/opt/Other/BelvevikLauncher.exe", Target(desktop));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
    }

    [Fact]
    public void Preview_draws_the_window_into_a_png()
    {
        var file = Path.Combine(Path.GetDirectoryName(menu)!, "preview.png");
        Assert.Equal("", Run("mono", $"\"{Setup}\" --preview \"{file}\""));

        using var preview = new Bitmap(file);
        Assert.Equal(new Size(920, 560), preview.Size);
        var button = preview.GetPixel(400, 490);
        Assert.True(button.R > 180 && button.G > 130 && button.B < 110, $"gold button: {button}");
        Assert.NotEqual(Brand.Background.ToArgb(), preview.GetPixel(10, 200).ToArgb());
        Assert.Contains(Enumerable.Range(356, 300).Select(x => preview.GetPixel(x, 100)), p => p.R > 200);
    }

    [Fact]
    public void A_second_installer_says_the_first_is_open()
    {
        using var first = Process.Start("mono", $"\"{Setup}\"")!;
        WaitFor(() => Run("xdotool", "search --name \"^Instalar Belvevik Launcher$\"") != "");
        using var second = Process.Start("mono", $"\"{Setup}\"")!;
        WaitFor(() => Run("xdotool", "search --name \"^Belvevik$\"") != "");

        Assert.Single(Run("xdotool", "search --name \"^Instalar Belvevik Launcher$\"").Split(['\n'], StringSplitOptions.RemoveEmptyEntries));
    }
}
