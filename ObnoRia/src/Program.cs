/*
 * Runs a one-window WinForms installer. It either installs the launcher into the per-user
 * LocalApplicationData\Programs folder or removes it, and it also has a preview mode that renders
 * the form through Brand.RenderPreview. Main picks the mode from the arguments and hands uninstall
 * runs from the installed copy to a temporary copy. It then takes a named mutex plus
 * Compatibility.Hold before showing SetupForm. The form's button runs Execute, which moves Install
 * or Remove onto a worker thread and keeps the window open until it returns. Install unpacks the
 * embedded Payload resource, copies this executable beside it, creates Windows Script Host
 * shortcuts and writes the per-user uninstall registry entry that Remove reverses.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Belvevik;
using Belvevik.UI;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Preview needs exactly two arguments. The form is built in install mode and never passed
        // to Application.Run, and the method returns before the mutex is taken.
        if (args.Length == 2 && args[0] == "--preview")
        {
            using SetupForm form = new(false, true);
            Brand.RenderPreview(form, args[1]);
            return;
        }

        string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BelvevikLauncher");
        // Uninstalling from the installed copy relaunches a temporary copy and exits, so Remove
        // can delete ObnoRia.exe once this process has closed.
        if (args.Contains("--uninstall") && Path.GetFullPath(Environment.ProcessPath!).Equals(Path.Combine(install, "ObnoRia.exe"), StringComparison.OrdinalIgnoreCase))
        {
            // A fresh GUID in each file name keeps File.Copy from colliding with a temporary copy
            // left by an earlier uninstall.
            string copy = Path.Combine(Path.GetTempPath(), $"BelvevikUninstall-{Guid.NewGuid():N}.exe");
            File.Copy(Environment.ProcessPath!, copy);
            // The copy gets --uninstall again, but its own path no longer matches the installed
            // one, so it falls through to the mutex and opens the uninstall form. Returning here
            // before taking the mutex lets the copy acquire it.
            Process.Start(new ProcessStartInfo(copy, "--uninstall") { UseShellExecute = true });
            return;
        }

        using Mutex launch = new(true, @"Local\ObnoRia", out bool owned);
        // The form opens only if this process created the mutex and Compatibility.Hold also
        // returns true. If either fails, the user sees the already-open message.
        owned &= Compatibility.Hold("ObnoRia");
        if (!owned)
        {
            MessageBox.Show("El instalador ya está abierto.", "Belvevik");
            return;
        }
        Application.Run(new SetupForm(args.Contains("--uninstall")));
    }
}

internal sealed class SetupForm : Form
{
    private readonly bool uninstall;
    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvevikLauncher";
    private readonly string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BelvevikLauncher");
    private readonly string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Belvevik.lnk");
    private readonly string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Belvevik.lnk");
    private readonly Label message = new();
    private readonly BrandButton action = new();
    private readonly CheckBox shortcut = new();
    private readonly Image artwork = Brand.Artwork();
    private readonly bool previewMode;
    /// <summary>
    /// True while Execute runs. The FormClosing handler reads it to refuse closing mid-operation.
    /// </summary>
    private bool working;

    public SetupForm(bool uninstall, bool preview = false)
    {
        previewMode = preview;
        this.uninstall = uninstall;
        Text = uninstall ? "Desinstalar Belvevik Launcher" : "Instalar Belvevik Launcher";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(920, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Brand.Background;
        ForeColor = Brand.Text;
        Font = new Font("Segoe UI", 10.5f);
        Icon = Brand.AppIcon();
        DoubleBuffered = true;

        message.Text = uninstall
            ? "Se eliminará el launcher. Tu cliente, capturas y preferencias del juego se conservarán."
            : "Instala el launcher para actualizar, reparar y abrir Belvevik.\n\nDespués selecciona tu cliente High Five; el cliente completo se descarga por separado.";
        message.Location = new Point(360, 186);
        message.Size = new Size(490, 120);
        message.ForeColor = Brand.Muted;
        Controls.Add(new Label
        {
            Text = preview ? "Se instalará en tu cuenta de Windows" : install,
            Location = new Point(360, 326), Size = new Size(490, 38),
            AutoEllipsis = true, ForeColor = Brand.Muted, Font = new Font("Segoe UI", 9)
        });
        shortcut.Text = "Crear acceso directo en el escritorio";
        shortcut.Checked = true;
        shortcut.Location = new Point(360, 375);
        shortcut.Size = new Size(490, 30);
        shortcut.Visible = !uninstall;

        action.Text = uninstall ? "Desinstalar launcher" : "Instalar launcher";
        action.Location = new Point(360, 475);
        action.Size = new Size(490, 49);
        action.Primary = true;
        action.Font = new Font("Segoe UI Semibold", 12f);
        action.Click += async (_, _) => await Execute();
        Controls.AddRange([message, shortcut, action]);
        // Cancelling the close keeps the window and its message label alive until the background
        // Install or Remove has returned.
        FormClosing += (_, e) => { if (working) e.Cancel = true; };
    }

    private async Task Execute()
    {
        working = true;
        action.Enabled = false;
        try
        {
            // This check runs before any file is touched, so an open launcher produces a message
            // instead of a partly replaced install.
            if (Compatibility.IsRunning("BelvevikLauncher"))
                throw new IOException("Cierra Belvevik Launcher y vuelve a intentarlo.");
            message.Text = uninstall ? "Eliminando el launcher…" : "Instalando el launcher…";
            // The checkbox is read here on the UI thread. The worker lambda below only receives
            // the copied bool.
            bool desktopShortcut = shortcut.Checked;
            await Task.Run(() => { if (uninstall) Remove(); else Install(desktopShortcut); });
            message.Text = uninstall
                ? "Launcher desinstalado. Tu carpeta del juego se ha conservado."
                : "Instalación completada. Abre el launcher y selecciona la carpeta del cliente High Five.";
            action.Text = uninstall ? "Cerrar" : "Abrir Belvevik";
            action.Enabled = true;
            // The finished button replaces the original instead of relabelling it. The original
            // still carries the Execute handler, so clicking it again would rerun the install or
            // removal.
            BrandButton open = new() { Text = action.Text, Bounds = action.Bounds, Primary = true, Font = action.Font };
            Controls.Remove(action);
            Controls.Add(open);
            open.Click += (_, _) =>
            {
                if (!uninstall) Process.Start(new ProcessStartInfo(Path.Combine(install, "BelvevikLauncher.exe")) { UseShellExecute = true });
                Close();
            };
        }
        catch (Exception ex)
        {
            // Any failure, including the running-launcher IOException, is shown in the message
            // label. The button is re-enabled so the user can retry.
            message.Text = ex.Message;
            action.Enabled = true;
        }
        finally { working = false; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Brand.DarkTitleBar(this);
    }

    protected override bool ShowWithoutActivation => previewMode;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        GraphicsState state = g.Save();
        // All drawing uses 96-DPI coordinates. At 144 DPI the scale is 1.5, so the 320-wide art
        // panel covers 480 pixels.
        float scale = Brand.Dpi(this) / 96f;
        g.ScaleTransform(scale, scale);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Brand.Cover(g, artwork, new RectangleF(0, 0, 320, 560));
        // The 90-degree gradient runs top to bottom from alpha 95 to alpha 250 of the same dark
        // color. It leaves the artwork visible at the top and nearly opaque behind the lower text.
        using (LinearGradientBrush side = new(new RectangleF(0, 0, 320, 560), Color.FromArgb(95, 11, 10, 8), Color.FromArgb(250, 11, 10, 8), 90f))
            g.FillRectangle(side, 0, 0, 320, 560);

        Brand.Mark(g, new RectangleF(28, 32, 46, 46));
        Brand.Title(g, "BELVEVIK", 24, Brand.Gold, new RectangleF(84, 39, 225, 40));
        Brand.Title(g, "Prepara tu\npróxima aventura.", 29, Brand.Text, new RectangleF(28, 384, 285, 100));
        Brand.Body(g, "TIEMPO, NO PODER.", 11, Brand.Gold, new RectangleF(31, 506, 270, 24));
        Brand.Body(g, uninstall ? "HASTA LA PRÓXIMA AVENTURA" : "BIENVENIDO A BELVEVIK", 11, Brand.Gold, new RectangleF(360, 38, 490, 24));
        Brand.Title(g, uninstall ? "Tu historia\nse conserva." : "Un paso más.\nTodo un mundo.", 34, Brand.Text, new RectangleF(356, 77, 500, 100));
        Brand.Body(g, "El cliente y tus preferencias se conservan.", 12, Brand.Muted, new RectangleF(360, 432, 490, 25));
        g.Restore(state);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) artwork.Dispose();
        base.Dispose(disposing);
    }

    private void Install(bool desktopShortcut)
    {
        Directory.CreateDirectory(install);
        Updater.SafePath(install, "BelvevikLauncher.exe");
        using Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload")!;
        InstallerFiles.Install(payload, install);
        string setup = Updater.SafePath(install, "ObnoRia.exe");
        // Copying is skipped when already running from the installed copy, since copying a file
        // onto itself would fail.
        if (!Path.GetFullPath(Environment.ProcessPath!).Equals(setup, StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, setup, overwrite: true);

        Shortcut(menu);
        if (desktopShortcut) Shortcut(desktop);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
        key.SetValue("DisplayName", "Belvevik Launcher");
        key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));
        key.SetValue("Publisher", "Belvevik");
        key.SetValue("InstallLocation", install);
        key.SetValue("DisplayIcon", Path.Combine(install, "BelvevikLauncher.exe"));
        // The path is quoted so an install folder containing spaces still parses as one program
        // path followed by the --uninstall argument.
        key.SetValue("UninstallString", $"\"{setup}\" --uninstall");
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
    }

    private void Shortcut(string file)
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, and that null becomes
        // this user-facing error.
        Type shellType = ShellType() ?? throw new IOException("Windows Script Host no está disponible para crear accesos directos.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(file);
            // Each COM object is released in its own finally, so a failing Save still frees both
            // the shortcut and the shell object.
            try
            {
                link.TargetPath = Path.Combine(install, "BelvevikLauncher.exe");
                link.WorkingDirectory = install;
                link.Description = "Belvevik · Jugar, actualizar y reparar";
                link.Save();
            }
            finally { Release(link); }
        }
        finally { Release(shell); }
    }

    // Mono has no COM activation: there the Windows Script Host stand-in in stubs/WScriptShell serves the ProgID.
    private static Type? ShellType()
    {
        try { return Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { return typeof(WScriptShell.Shell); }
    }

    private static void Release(object com)
    {
        // The managed fallback type from ShellType is not a COM object, so only real COM wrappers
        // are released.
        if (Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com);
    }

    private void Remove()
    {
        // If this throws, the shortcuts, registry entry and setup copy stay in place, and Execute
        // shows the error.
        InstallerFiles.Remove(install);
        foreach (string shortcut in new[] { menu, desktop })
        {
            if (!File.Exists(shortcut)) continue;
            dynamic shell = Activator.CreateInstance(ShellType()!)!;
            try
            {
                dynamic link = shell.CreateShortcut(shortcut);
                try
                {
                    // A shortcut is deleted only if it still targets the installed launcher, so a
                    // same-named link that points elsewhere is kept.
                    if (string.Equals((string)link.TargetPath, Path.Combine(install, "BelvevikLauncher.exe"), StringComparison.OrdinalIgnoreCase))
                        File.Delete(shortcut);
                }
                finally { Release(link); }
            }
            finally { Release(shell); }
        }
        Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, throwOnMissingSubKey: false);
        string setup = Updater.SafePath(install, "ObnoRia.exe");
        // Deletion is tried up to 21 times, 100 ms apart, because the installed copy that
        // relaunched this one may still be exiting. The when filter lets the 21st IOException
        // reach Execute after roughly two seconds of waiting.
        if (!Path.GetFullPath(Environment.ProcessPath!).Equals(setup, StringComparison.OrdinalIgnoreCase) && File.Exists(setup))
            for (int attempt = 0; attempt <= 20; attempt++)
            {
                try { File.Delete(setup); break; }
                catch (IOException) when (attempt < 20) { Thread.Sleep(100); }
            }
        // Directories are tried deepest first, so bootstrap can be empty once objects is gone and
        // install once bootstrap is gone. Any folder still holding entries is left in place.
        foreach (string directory in new[] { Path.Combine(install, "bootstrap", "objects"), Path.Combine(install, "bootstrap"), install })
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }
}
