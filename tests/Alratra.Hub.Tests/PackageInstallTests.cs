/*
 * Tests of package installation, the installed-game library and device lists read from manifests.
 * GamePackageInstaller takes an in-memory list of PackageFile entries, each a path plus a factory
 * that opens its content. It stages the files in a ".staging" folder next to the games root, then
 * places them under the root at id and version. ZipPackageReader turns a zip into such a list.
 * FileSystemGameLibrary reads back what the installer wrote, and GameInputDevice.FromManifest
 * turns a manifest's device names into typed entries. TempDir gives each test class instance its
 * own folder and removes it afterwards.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.Tests;

/// <summary>
/// A fresh folder under the system temp path, created in the constructor. Dispose deletes it
/// recursively and ignores an IOException, so a file still in use does not fail the test.
/// </summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Written as System.IO.Path because inside this class the name Path refers to this property.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alratra-tests-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Only joins the path; it creates nothing, so callers create any subfolder they need.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public class PackageInstallTests : IDisposable
{
    private readonly TempDir _temp = new();
    private string Root => _temp["games"];
    /// <summary>
    /// A sibling folder of the games root; tests check it is absent or empty after every install,
    /// successful or not.
    /// </summary>
    private string Staging => Root + ".staging";
    private readonly GamePackageInstaller _installer;

    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own installer over an empty root.
    /// </summary>
    public PackageInstallTests() => _installer = new GamePackageInstaller(Root);

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The manifest names icon.png, which the Package helper does not ship.
    /// </summary>
    private static string ManifestJson(string id, string version, string name = "Game") =>
        JsonSerializer.Serialize(new { id, name, version, entry = "index.html", icon = "icon.png" });

    /// <summary>
    /// Each call of the factory opens a new stream over the same bytes.
    /// </summary>
    private static PackageFile Entry(string path, string content) =>
        new(path, () => new MemoryStream(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// Every package has a root manifest.json and index.html, followed by the extra files in order.
    /// </summary>
    private static List<PackageFile> Package(string id, string version, params (string Path, string Content)[] extra) =>
        [Entry("manifest.json", ManifestJson(id, version)), Entry("index.html", "<html/>"), .. extra.Select(e => Entry(e.Path, e.Content))];

    private bool StagingIsEmpty => !Directory.Exists(Staging) || !Directory.EnumerateFileSystemEntries(Staging).Any();

    [Fact]
    public async Task Install_puts_the_package_under_id_and_version_and_leaves_no_staging()
    {
        // One extra path uses forward slashes; the other starts with a backslash and uses
        // backslashes throughout.
        var game = await _installer.InstallAsync(Package("dev.x.game", "1.0.0", ("img/icon.png", "png"), ("\\data\\level.txt", "l1")));

        Assert.Equal(Path.Combine(Root, "dev.x.game", "1.0.0"), game.InstallPath);
        Assert.Equal("png", File.ReadAllText(Path.Combine(game.InstallPath, "img", "icon.png")));
        // The leading backslash was dropped and the backslashes became folders, giving
        // data/level.txt inside the install folder.
        Assert.Equal("l1", File.ReadAllText(Path.Combine(game.InstallPath, "data", "level.txt")));
        Assert.True(game.CanLaunch);
        Assert.True(StagingIsEmpty);
    }

    [Fact]
    public async Task A_failed_install_leaves_no_partial_version_and_keeps_the_old_build()
    {
        // The last file's factory throws an IOException when it is opened, so the install fails
        // after other files were already given.
        List<PackageFile> Broken(string id) => [.. Package(id, "1.0.0", ("data.txt", "new")), new("zzz.bin", () => throw new IOException("disk gone"))];
        var installed = await _installer.InstallAsync(Package("dev.x.game", "1.0.0", ("data.txt", "old")));

        // A new id fails, so no folder for it may remain.
        await Assert.ThrowsAsync<IOException>(() => _installer.InstallAsync(Broken("dev.x.new")));
        // The same id and version with overwrite fails, so the installed build must keep "old".
        await Assert.ThrowsAsync<IOException>(() => _installer.InstallAsync(Broken("dev.x.game"), overwrite: true));

        Assert.False(Directory.Exists(Path.Combine(Root, "dev.x.new")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(installed.InstallPath, "data.txt")));
        Assert.True(StagingIsEmpty);
    }

    [Theory]
    [InlineData(false, "old")]
    [InlineData(true, "new")]
    public async Task Reinstalling_the_same_version_replaces_it_only_with_overwrite(bool overwrite, string expected)
    {
        // The first build ships stale.txt; the second does not.
        await _installer.InstallAsync(Package("dev.x.game", "1.0.0", ("data.txt", "old"), ("stale.txt", "s")));

        // Without overwrite, the existing 1.0.0 is kept as it was and returned.
        var game = await _installer.InstallAsync(Package("dev.x.game", "1.0.0", ("data.txt", "new")), overwrite);

        Assert.Equal(expected, File.ReadAllText(Path.Combine(game.InstallPath, "data.txt")));
        // An overwrite replaces the whole folder, so files only the old build had are gone.
        Assert.Equal(!overwrite, File.Exists(Path.Combine(game.InstallPath, "stale.txt")));
    }

    [Theory]
    [InlineData("../x")]
    [InlineData("..\\x")]
    [InlineData("img/../../x")]
    [InlineData("img/..")]
    public async Task A_path_escaping_the_package_is_refused_and_nothing_is_installed(string path)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => _installer.InstallAsync(Package("dev.x.game", "1.0.0", (path, "evil"))));

        // No version of the game was installed.
        Assert.Empty(_installer.GetInstalledVersions("dev.x.game"));
        Assert.True(StagingIsEmpty);
    }

    [Theory]
    [InlineData("/manifest.json", "dev.x.game", "1.0.0", "Game", true)]
    [InlineData("\\manifest.json", "dev.x.game", "1.0.0", "Game", true)]
    [InlineData("game/manifest.json", "dev.x.game", "1.0.0", "Game", false)]
    [InlineData("manifest.json", "../evil", "1.0.0", "Game", false)]
    [InlineData("manifest.json", "dev.x.game", "..", "Game", false)]
    [InlineData("manifest.json", "dev.x.game", "1..0", "Game", false)]
    [InlineData("manifest.json", "dev.x.game", "1.0.0", "", false)]
    public async Task ReadManifest_needs_a_root_manifest_with_safe_id_version_and_a_name(
        string path, string id, string version, string name, bool ok)
    {
        PackageFile[] files = [Entry(path, ManifestJson(id, version, name))];

        if (ok)
            Assert.Equal(id, (await _installer.ReadManifestAsync(files)).Id);
        else
            await Assert.ThrowsAsync<InvalidDataException>(() => _installer.ReadManifestAsync(files));
    }

    [Fact]
    public async Task Library_lists_each_game_once_at_its_newest_version_sorted_by_name()
    {
        // As strings "1.9.0-beta" sorts last, but the library picks 1.10.0, so versions are
        // compared by their numeric parts. These packages ship only a manifest.
        foreach (var v in new[] { "1.2.0", "1.10.0", "1.9.0-beta" })
            await _installer.InstallAsync([Entry("manifest.json", ManifestJson("dev.x.zeta", v, "zeta"))]);
        await _installer.InstallAsync([Entry("manifest.json", ManifestJson("dev.x.alpha", "1.0.0", "Alpha"))]);
        // Ignored: a version folder without a manifest, and one whose manifest is not JSON.
        Directory.CreateDirectory(Path.Combine(Root, "dev.x.zeta", "9.0.0"));
        // 9.0.0 and 8.0.0 would both be newer than 1.10.0, so picking 1.10.0 shows both folders
        // were skipped.
        Directory.CreateDirectory(Path.Combine(Root, "dev.x.zeta", "8.0.0"));
        File.WriteAllText(Path.Combine(Root, "dev.x.zeta", "8.0.0", "manifest.json"), "{ not json");

        // Reads the same root the installer wrote to.
        IGameLibrary library = new FileSystemGameLibrary(Root);
        var games = await library.GetInstalledGamesAsync();

        Assert.Equal(["Alpha", "zeta"], games.Select(g => g.Name));
        Assert.Equal("1.10.0", games[1].Version);
        // InstallPath points at the chosen version's folder.
        Assert.Equal(Path.Combine(Root, "dev.x.zeta", "1.10.0"), games[1].InstallPath);
    }

    [Fact]
    public async Task RemoveOtherVersions_keeps_only_the_named_version_ignoring_case()
    {
        // The second version is stored with an upper-case suffix.
        foreach (var v in new[] { "1.0.0", "2.0.0-RC", "3.0.0" })
            await _installer.InstallAsync(Package("dev.x.game", v));

        // "2.0.0-rc" matches "2.0.0-RC", so the other two are removed and the count is 2. The kept
        // folder keeps its original case, and a second call removes nothing.
        Assert.Equal(2, _installer.RemoveOtherVersions("dev.x.game", "2.0.0-rc"));
        Assert.Equal(["2.0.0-RC"], _installer.GetInstalledVersions("dev.x.game"));
        Assert.Equal(0, _installer.RemoveOtherVersions("dev.x.game", "2.0.0-RC"));
    }

    [Fact]
    public async Task Uninstall_removes_every_version_and_refuses_unsafe_names()
    {
        await _installer.InstallAsync(Package("dev.x.game", "1.0.0"));
        await _installer.InstallAsync(Package("dev.x.game", "2.0.0"));
        // ".." is refused by both calls, which return false, and both versions remain.
        Assert.False(_installer.Uninstall(".."));
        Assert.False(_installer.RemoveVersion("dev.x.game", ".."));
        Assert.Equal(2, _installer.GetInstalledVersions("dev.x.game").Count);

        Assert.True(_installer.Uninstall("dev.x.game"));
        Assert.False(Directory.Exists(Path.Combine(Root, "dev.x.game")));
        // A second uninstall finds nothing and returns false.
        Assert.False(_installer.Uninstall("dev.x.game"));
    }

    [Fact]
    public async Task A_zip_with_a_wrapping_folder_installs_with_that_folder_stripped()
    {
        var zip = _temp["game.zip"];
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // The archive has an explicit entry for the folder as well as files under it.
            archive.CreateEntry("game/");
            Write(archive, "game/manifest.json", ManifestJson("dev.x.zip", "1.0.0"));
            Write(archive, "game/index.html", "<html/>");
            Write(archive, "game/icon.png", "png");
            Write(archive, "game/img/bg.png", "bg");
        }

        using var reader = new ZipPackageReader(zip);
        var game = await _installer.InstallAsync(reader.Files);

        // Only the four files are listed, each without the "game/" prefix and with forward
        // slashes.
        Assert.Equal(["icon.png", "img/bg.png", "index.html", "manifest.json"], reader.Files.Select(f => f.Path).Order());
        Assert.True(game.CanLaunch);
        // Unlike packages from the helper, this one ships icon.png, so IconPath resolves.
        Assert.NotNull(game.IconPath);
    }

    [Fact]
    public void A_zip_entry_outside_the_package_refuses_the_whole_zip()
    {
        var zip = _temp["evil.zip"];
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Write(archive, "manifest.json", ManifestJson("dev.x.zip", "1.0.0"));
            // Even after the wrapping folder is stripped, this path climbs above the package root.
            Write(archive, "game/../../evil.txt", "evil");
        }

        // The reader's constructor refuses the zip, so no install can start from it.
        Assert.Throws<InvalidDataException>(() => new ZipPackageReader(zip));
    }

    [Fact]
    public async Task Installed_game_resolves_no_file_outside_its_folder()
    {
        var game = await _installer.InstallAsync(Package("dev.x.game", "1.0.0"));
        // Written in the id folder, one level above the version folder.
        File.WriteAllText(Path.Combine(Root, "dev.x.game", "outside.png"), "x");

        // ResolveFile gives null both for a path leaving the install folder and for a missing
        // file.
        Assert.Null(game.ResolveFile("../outside.png"));
        Assert.Null(game.ResolveFile("missing.png"));
        Assert.Null(game.IconPath); // icon.png is named by the manifest but was not shipped
        Assert.Equal(Path.Combine(game.InstallPath, "index.html"), game.EntryPath);
    }

    [Fact]
    public void FromManifest_lists_known_devices_in_enum_order_required_first_without_duplicates()
    {
        // The lists mix cases and padding and include an unknown name, a null and a duplicate
        // "touch".
        var manifest = new GameManifest
        {
            Requirements = new GameDeviceList
            {
                Required = ["mouse", "controller"],
                Optional = ["KEYBOARD", " GamePad ", "touch", "vr", null!, "touch"],
            },
        };

        // Controller comes before Mouse although the manifest named mouse first. "KEYBOARD" is
        // matched despite its case, "vr" and the null are dropped, and "touch" appears once.
        Assert.Equal(
            [new(InputDevice.Controller, true), new(InputDevice.Mouse, true), new(InputDevice.Touch, false), new(InputDevice.Keyboard, false)],
            GameInputDevice.FromManifest(manifest));
    }

    [Fact]
    public void FromManifest_is_empty_without_any_device_lists()
    {
        Assert.Empty(GameInputDevice.FromManifest(new GameManifest()));
        // Null lists give an empty result rather than an exception.
        Assert.Empty(GameInputDevice.FromManifest(new GameManifest { Requirements = null!, Inputs = null! }));
    }

    [Fact]
    public void FromManifest_reads_inputs_when_the_manifest_json_has_no_requirements()
    {
        // With no "requirements" key in the JSON, the "inputs" list is read instead.
        var manifest = JsonSerializer.Deserialize(
            """{ "id": "dev.x.g", "name": "G", "version": "1.0.0", "inputs": { "required": ["controller"] } }""",
            ManifestJsonContext.Default.GameManifest)!;

        Assert.Equal([new GameInputDevice(InputDevice.Controller, true)], GameInputDevice.FromManifest(manifest));
    }

    [Fact]
    public async Task A_manifest_leaving_out_the_entry_launches_index_html()
    {
        // The manifest names neither an entry nor an icon.
        var files = new List<PackageFile>
        {
            Entry("manifest.json", """{ "id": "dev.x.g", "name": "G", "version": "1.0.0" }"""),
            Entry("index.html", "<html/>"),
        };

        var game = await _installer.InstallAsync(files);

        // The missing entry is filled in as "index.html", which exists, so the game can launch.
        Assert.Equal("index.html", game.Manifest.Entry);
        Assert.True(game.CanLaunch);
    }

    /// <summary>
    /// Each writer, and with it the entry stream, is disposed before the next entry is created, as
    /// Create mode requires.
    /// </summary>
    private static void Write(ZipArchive archive, string name, string content)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(content);
    }
}
