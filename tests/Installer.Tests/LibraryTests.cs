using System.IO.Compression;
using Belvevik;
using Belvevik.UI;
using Xunit;

/// <summary>The net48 builds of the libraries, as the installer and the launcher run them under Mono.</summary>
public class LibraryTests
{
    static Bitmap Paint(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }

    static void Near(Color expected, Color actual) =>
        Assert.True(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) < 9, $"{expected} != {actual}");

    [Fact]
    public void BrandButton_paints_primary_plain_hover_and_disabled()
    {
        Color Top(BrandButton button, Action<BrandButton>? change = null)
        {
            button.Size = new Size(200, 40);
            change?.Invoke(button);
            using var bitmap = Paint(button);
            return bitmap.GetPixel(20, 3);
        }

        Near(Brand.Gold, Top(new BrandButton { Primary = true }));
        Near(Color.FromArgb(30, 26, 20), Top(new BrandButton()));
        Near(Color.FromArgb(45, 37, 26), Top(new BrandButton(), b => typeof(Control).GetMethod("OnMouseEnter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, [EventArgs.Empty])));
        Near(Color.FromArgb(38, 33, 26), Top(new BrandButton { Primary = true, Enabled = false }));
    }

    [Fact]
    public void BrandProgress_fills_in_proportion_and_clamps()
    {
        using var progress = new BrandProgress { Size = new Size(200, 10), Value = 45 };
        using (var bitmap = Paint(progress))
        {
            Assert.Equal(Brand.Gold.ToArgb(), bitmap.GetPixel(89, 5).ToArgb());
            Assert.NotEqual(Brand.Gold.ToArgb(), bitmap.GetPixel(90, 5).ToArgb());
        }
        progress.Value = 150;
        Assert.Equal(100, progress.Value);
        using (var bitmap = Paint(progress)) Assert.Equal(Brand.Gold.ToArgb(), bitmap.GetPixel(199, 5).ToArgb());
    }

    [Fact]
    public void LauncherActivationSignal_wakes_the_registered_launcher()
    {
        var name = "BelvevikTest-" + Guid.NewGuid();
        Assert.False(LauncherActivationSignal.Request(name));

        using var woken = new ManualResetEventSlim();
        using (new LauncherActivationSignal(name, woken.Set))
        {
            Assert.True(LauncherActivationSignal.Request(name));
            Assert.True(woken.Wait(5000));
        }
    }

    [Fact]
    public void InstallerFiles_refuses_foreign_or_duplicate_entries_and_an_unrecorded_launcher()
    {
        var root = Path.Combine(Path.GetTempPath(), "belvevik-files-" + Guid.NewGuid());
        void Install(params string[] names)
        {
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var name in names) using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
            zip.Position = 0;
            InstallerFiles.Install(zip, root);
        }

        Assert.Equal("Contenido del instalador no válido.", Assert.Throws<InvalidDataException>(() => Install("BelvevikLauncher.exe", "bootstrap/stable.json", "bootstrap/run.sh")).Message);
        Assert.Equal("Archivo duplicado.", Assert.Throws<InvalidDataException>(() => Install("BelvevikLauncher.exe", "bootstrap/stable.json", "BelvevikLauncher.exe")).Message);
        Assert.Empty(Directory.GetFileSystemEntries(root));

        File.WriteAllText(Path.Combine(root, "BelvevikLauncher.exe"), "");
        Assert.Throws<IOException>(() => InstallerFiles.Remove(root));
        Assert.True(File.Exists(Path.Combine(root, "BelvevikLauncher.exe")));
        Directory.Delete(root, true);
    }
}
