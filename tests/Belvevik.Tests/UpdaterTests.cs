using System.Text.Json;
using Belvevik;

public class UpdaterTests : IDisposable
{
    readonly Feed feed = new();
    readonly string client = Directory.CreateTempSubdirectory().FullName;
    readonly string bootstrap = Directory.CreateTempSubdirectory().FullName;
    static readonly Dictionary<string, string> Patch = new() { ["system/l2.ini"] = "ini 2", ["system/l2.exe"] = "exe 2" };

    public UpdaterTests()
    {
        Write("system/base.dat", "base");
        Write("system/l2.ini", "ini 1");
    }

    public void Dispose()
    {
        feed.Dispose();
        Directory.Delete(client, true);
        Directory.Delete(bootstrap, true);
    }

    void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(client, path))!);
        File.WriteAllText(Path.Combine(client, path), content);
    }

    string Read(string path) => File.Exists(Path.Combine(client, path)) ? File.ReadAllText(Path.Combine(client, path)) : "";

    async Task<UpdateResult> Apply(Uri? address = null, string? folder = null, Action? beforeCommit = null, List<UpdateProgress>? reports = null)
    {
        using var updater = new Updater(feed.PublicKey, address ?? feed.Address, folder ?? bootstrap, development: true) { BeforeCommit = beforeCommit };
        return await updater.Apply(client, new Recorder(reports ?? []), CancellationToken.None);
    }

    sealed class Recorder(List<UpdateProgress> reports) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) { lock (reports) reports.Add(value); }
    }

    [Fact]
    public async Task Apply_downloads_checks_and_installs_what_differs()
    {
        var envelope = feed.Serve().Publish(2, Patch);
        var reports = new List<UpdateProgress>();

        var result = await Apply(reports: reports);

        Assert.Equal(new UpdateResult("1.0.2", 2, false), result);
        Assert.Equal("ini 2", Read("system/l2.ini"));
        Assert.Equal("exe 2", Read("system/l2.exe"));
        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(client, ".belvevik/manifest.json")));
        Assert.Contains(new UpdateProgress("Descargando system/l2.exe", 5, 5), reports);
        Assert.Empty(Directory.GetFiles(Path.Combine(client, ".belvevik/transactions"), "*", SearchOption.AllDirectories));
        Assert.Equal(0, (await Apply()).Repaired);
    }

    [Fact]
    public async Task Download_resumes_a_partial_object_with_a_range()
    {
        feed.Serve().Publish(2, Patch);
        var partial = Path.Combine(client, ".belvevik/objects", Feed.Sha("exe 2") + ".download");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        File.WriteAllText(partial, "ex");

        await Apply();

        Assert.Equal("exe 2", Read("system/l2.exe"));
        Assert.Contains("bytes=2-", feed.Ranges);
    }

    [Fact]
    public async Task Wrong_bytes_from_the_feed_leave_the_client_as_it_was()
    {
        feed.Serve().Publish(2, Patch);
        File.WriteAllText(Path.Combine(feed.Folder, "objects", Feed.Sha("exe 2")), "exe 3");

        await Assert.ThrowsAsync<InvalidDataException>(() => Apply());

        Assert.Equal("ini 1", Read("system/l2.ini"));
        Assert.False(File.Exists(Path.Combine(client, "system/l2.exe")));
    }

    [Fact]
    public async Task Offline_uses_the_bundled_manifest_and_objects()
    {
        feed.Publish(2, Patch);

        var result = await Apply(new Uri($"http://127.0.0.1:{Feed.FreePort()}/"), feed.Folder);

        Assert.Equal(new UpdateResult("1.0.2", 2, true), result);
        Assert.Equal("exe 2", Read("system/l2.exe"));
    }

    [Fact]
    public async Task An_older_release_from_the_feed_is_refused()
    {
        File.WriteAllBytes(Path.Combine(bootstrap, "stable.json"), feed.Publish(3, Patch));
        feed.Serve().Publish(2, Patch);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Apply());

        Assert.Equal("Se ha rechazado una versión anterior del parche.", error.Message);
        Assert.Equal("ini 1", Read("system/l2.ini"));
    }

    [Fact]
    public async Task A_folder_without_the_expected_client_is_refused()
    {
        feed.Serve().Publish(2, Patch);
        Write("system/base.dat", "other");

        await Assert.ThrowsAsync<InvalidDataException>(() => Apply());

        Assert.Equal("ini 1", Read("system/l2.ini"));
    }

    [Fact]
    public void Verify_refuses_untrusted_manifests()
    {
        using var updater = new Updater(feed.PublicKey, feed.Address, bootstrap, development: true);
        using var stranger = System.Security.Cryptography.RSA.Create(2048);

        Assert.Equal("La firma de la actualización no es válida.", Assert.Throws<InvalidDataException>(() => updater.Verify(feed.Publish(2, Patch, stranger))).Message);
        Assert.StartsWith("El parche intenta modificar", Assert.Throws<InvalidDataException>(() => updater.Verify(feed.Publish(2, new(Patch) { ["system/option.ini"] = "mine" }))).Message);
        Assert.StartsWith("El parche intenta modificar", Assert.Throws<InvalidDataException>(() => updater.Verify(feed.Publish(2, new(Patch) { ["maps/world.dat"] = "map" }))).Message);
        Assert.Equal("El parche no incluye los archivos de arranque.", Assert.Throws<InvalidDataException>(() => updater.Verify(feed.Publish(2, new() { ["system/l2.ini"] = "ini 2" }))).Message);
    }

    [Fact]
    public async Task An_interrupted_update_is_rolled_back()
    {
        feed.Serve().Publish(2, Patch);
        // The object store changes after the downloads, so the second replacement fails after the first is done.
        var failure = await Assert.ThrowsAsync<IOException>(() => Apply(beforeCommit: () => File.WriteAllText(Path.Combine(client, ".belvevik/objects", Feed.Sha("exe 2")), "exe 3")));
        Assert.Equal("El archivo preparado se ha modificado.", failure.Message);
        Assert.Equal("ini 1", Read("system/l2.ini"));
        Assert.False(File.Exists(Path.Combine(client, ".belvevik/transaction.json")));
        Assert.Empty(Directory.GetFiles(Path.Combine(client, ".belvevik/transactions"), "*", SearchOption.AllDirectories));

        // A transaction left by a run that was killed mid-way is undone before anything is compared.
        var id = Guid.NewGuid().ToString("N");
        Write($".belvevik/transactions/{id}/backup/system/l2.ini", "ini 1");
        Write("system/l2.ini", "ini 2");
        Write(".belvevik/transaction.json", JsonSerializer.Serialize(new Transaction(id, [new("system/l2.ini", true, Feed.Sha("ini 2"))]), Updater.Json));

        Assert.Equal(2, (await Apply()).Repaired);
        Assert.False(File.Exists(Path.Combine(client, ".belvevik/transaction.json")));
    }
}
