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
        string Value(string name) => values.TryGetValue(name, out var value) ? value : "";
        TargetPath = Value(nameof(TargetPath));
        WorkingDirectory = Value(nameof(WorkingDirectory));
        Description = Value(nameof(Description));
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, [$"{nameof(TargetPath)}={TargetPath}", $"{nameof(WorkingDirectory)}={WorkingDirectory}", $"{nameof(Description)}={Description}"]);
    }
}
