// Stand-in for Windows Script Host's WScript.Shell, for where COM activation is missing (Mono): CreateShortcut
// returns a shortcut whose Save writes TargetPath, WorkingDirectory and Description as plain "Name=value" lines.
using System.Runtime.InteropServices;

namespace WScriptShell;

[ProgId("WScript.Shell")]
public sealed class Shell
{
    public Shortcut CreateShortcut(string path) => new(path);
}

public sealed class Shortcut
{
    private readonly string path;
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";

    public Shortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var values = File.ReadAllLines(path).Select(l => l.Split(['='], 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        TargetPath = values.TryGetValue(nameof(TargetPath), out var target) ? target : "";
        WorkingDirectory = values.TryGetValue(nameof(WorkingDirectory), out var directory) ? directory : "";
        Description = values.TryGetValue(nameof(Description), out var description) ? description : "";
    }

    public void Save()
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllLines(path, [$"{nameof(TargetPath)}={TargetPath}", $"{nameof(WorkingDirectory)}={WorkingDirectory}", $"{nameof(Description)}={Description}"]);
    }
}
