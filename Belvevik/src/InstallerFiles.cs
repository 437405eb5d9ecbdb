/*
 * Installs a zip payload into a root folder and records what it wrote in installed-files.json,
 * which Remove later uses to uninstall. Only three kinds of entry are accepted: the launcher
 * executable, bootstrap/stable.json, and bootstrap object files. Install checks every entry before
 * it writes anything. It then writes each file under a temporary name and rewrites the record
 * after each file. Remove checks every recorded path, deletes the listed files and the record, and
 * finally removes bootstrap folders that are left empty.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Belvevik;

/// <summary>Installs only the small launcher payload embedded in the installer.</summary>
public static class InstallerFiles
{
    static void Validate(string file)
    {
        Updater.ValidateRelative(file);
        // An object name is "bootstrap/objects/" followed by exactly 64 lowercase hex characters,
        // so uppercase letters or any other length are rejected.
        if (file != "BelvevikLauncher.exe" && file != "bootstrap/stable.json" && !System.Text.RegularExpressions.Regex.IsMatch(file, "^bootstrap/objects/[a-f0-9]{64}$")) throw new InvalidDataException("Contenido del instalador no válido.");
    }
    public static List<string> Install(Stream payload, string root)
    {
        Directory.CreateDirectory(root);
        var list = Updater.SafePath(root, "installed-files.json");
        // Names already in the record are checked again, and new names are added to them, so a
        // reinstall keeps older files listed.
        var values = File.Exists(list) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(list)) ?? [] : [];
        foreach (var owned in values) Validate(owned);
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, true);
        // Entries ending in '/' only mark folders and are skipped, since folders are created from
        // each file's path.
        var files = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToList();
        // These caps bound installer work.
        if (files.Count > 2500 || files.Sum(e => e.Length) > 2147483648L || !files.Any(e => e.FullName == "BelvevikLauncher.exe") || !files.Any(e => e.FullName == "bootstrap/stable.json")) throw new InvalidDataException("Instalador incompleto.");
        // The set ignores case, so "A" and "a" count as duplicates, as they would on a
        // case-insensitive file system.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in files) { Validate(entry.FullName); if (!names.Add(entry.FullName)) throw new InvalidDataException("Archivo duplicado."); Updater.SafePath(root, entry.FullName); }
        foreach (var entry in files)
        {
            var target = Updater.SafePath(root, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var temporary = Updater.SafePath(root, entry.FullName + ".installing");
            // Flush(true) pushes the data to disk before the rename, so the target never holds a
            // partly written file.
            using (var source = entry.Open()) using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { source.CopyTo(destination); destination.Flush(true); }
            File.Move(temporary, target, true);
            values.Add(entry.FullName);
            var next = Updater.SafePath(root, "installed-files.json.new");
            // The new record goes to a .new file and is moved over the old one, so the record is
            // never half written; Distinct drops names a reinstall added twice.
            File.WriteAllText(next, JsonSerializer.Serialize(values.Distinct()));
            File.Move(next, list, true);
        }
        return values.Distinct().ToList();
    }
    public static void Remove(string root)
    {
        var list = Updater.SafePath(root, "installed-files.json");
        // If the launcher exists but the record does not, removal stops instead of guessing which
        // files to delete; if neither exists, there is nothing to remove.
        if (!File.Exists(list)) { if (File.Exists(Updater.SafePath(root, "BelvevikLauncher.exe"))) throw new IOException("Falta el registro de instalación. Reinstala el launcher y vuelve a desinstalarlo."); return; }
        var values = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(list)) ?? [];
        foreach (var value in values) { Validate(value); Updater.SafePath(root, value); }
        foreach (var file in values.Select(v => Updater.SafePath(root, v))) if (File.Exists(file)) File.Delete(file);
        File.Delete(list);
        // The objects folder comes first, so that bootstrap can be empty by the time it is
        // checked.
        foreach (var directory in new[] { "bootstrap/objects", "bootstrap" })
        {
            var unused = Updater.SafePath(root, directory);
            if (Directory.Exists(unused) && !Directory.EnumerateFileSystemEntries(unused).Any()) Directory.Delete(unused);
        }
    }
}
