/*
 * Builds a launcher for one test in its own temp folder: an AppStore with saved settings, a
 * Deployment aimed at Net's API address and release key, and a Web and Authentication that go
 * through Net and Broker. The provider helpers register file bytes on Net and return manifest
 * entries carrying both hashes and the size. Release adds them to a fixed base set and hands the
 * payload to Net. Start can run again to build a fresh controller over the same data folder, and
 * Dispose disposes the controller and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex.Tests {
/// <summary>
/// Joins the launcher as Program does, with the stand-ins only where the code takes them: the
/// network as Web's transport, the broker inside Authentication, the java script as Settings.JavaPath.
/// </summary>
public sealed class Harness : IDisposable {
    /// <summary>
    /// A new GUID for each harness keeps tests from sharing files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "obdedex-" + Guid.NewGuid().ToString("N"));
    public readonly StandInNetwork Net = new StandInNetwork();
    public readonly StandInBroker Broker;
    public readonly AppStore Store;
    public readonly Deployment Config;
    public readonly Web Web;
    public Authentication Auth;
    public LauncherController Controller;
    /// <summary>
    /// The java file is expected next to the test binaries and is saved as JavaPath.
    /// </summary>
    public static readonly string Java = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "java");
    public const string NeoForge = "21.1.77";
    /// <summary>
    /// With api false, ApiBaseUrl is empty; Jobs then expects the pack status to say no source is
    /// defined.
    /// </summary>
    public Harness(bool api = true) {
        Store = new AppStore(Path.Combine(Root, "data"));
        Store.Save(new Settings { GameDirectory = Path.Combine(Root, "game"), JavaPath = Java });
        // The launcher receives only the public part of the release key, under KeyId.
        Config = new Deployment { ApiBaseUrl = api ? Net.ApiBase : "", ServerId = "main", MicrosoftClientId = Net.ClientId, DefaultChannel = "release", PublicKeys = new Dictionary<string, string> { { StandInNetwork.KeyId, Net.ReleaseKey.ToXmlString(false) } } };
        // News is kept in its own staff folder, apart from the data folder.
        Net.News = new NewsRepository(Path.Combine(Root, "staff"));
        Broker = new StandInBroker(Net); Web = new Web(Net);
        Start();
    }
    /// <summary>A new start on the same data folder: a new account session and controller.</summary>
    public void Start() { Auth = new Authentication(Web, Store, new AppLog(Store.Root), Config, Broker); Controller = new LauncherController(Store, Config, Web, Auth, null); }
    public string Game(string relative) { return Path.Combine(Controller.Settings.GameDirectory, relative); }
    public static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    /// <summary>
    /// Builds one manifest entry: the SHA-256 and SHA-512 of the bytes, their length, the client
    /// side and the given policy, which defaults to replace.
    /// </summary>
    static object Entry(string path, byte[] bytes, object source, string policy = "replace") {
        string sha512; using (var sha = System.Security.Cryptography.SHA512.Create()) sha512 = Atomic.Hex(sha.ComputeHash(bytes));
        return new { path, sha256 = Atomic.HashBytes(bytes), sha512, size = bytes.Length, side = "client", policy, source };
    }
    /// <summary>
    /// Hosted puts the bytes on Net as a blob. Each of the helpers below registers the same bytes
    /// under its provider ids, so the entry's hashes match what Net serves.
    /// </summary>
    public object Hosted(string path, string content, string policy = "replace") { Net.Blob(Bytes(content)); return Entry(path, Bytes(content), new { provider = "server-hosted", license = "MIT", permissionEvidence = "staff upload" }, policy); }
    public object Modrinth(string path, string content) { Net.Modrinth("AABBCCDD", "EEFFGGHH", Path.GetFileName(path), Bytes(content)); return Entry(path, Bytes(content), new { provider = "modrinth", license = "MIT", projectId = "AABBCCDD", versionId = "EEFFGGHH" }); }
    public object Curse(string path, string content) { Net.Curse(1234, 5678, Path.GetFileName(path), Bytes(content)); return Entry(path, Bytes(content), new { provider = "curseforge", license = "ARR", distributionAllowed = true, projectId = 1234, fileId = 5678 }); }
    public object Drive(string path, string content) { Net.Drive("drive-file-0123456789", Bytes(content)); return Entry(path, Bytes(content), new { provider = "google-drive", license = "MIT", fileId = "drive-file-0123456789", permissionEvidence = "owner" }); }
    /// <summary>
    /// External stores the value returned by Net.Publish as the entry's url.
    /// </summary>
    public object External(string path, string content) { return Entry(path, Bytes(content), new { provider = "authorized-external", license = "MIT", url = Net.Publish("https://files.example.org/" + Path.GetFileName(path), Bytes(content)), permissionEvidence = "author mail" }); }
    /// <summary>
    /// Signs and publishes a release with the theme's four files, one mod and the given files.
    /// </summary>
    public string Release(string version, params object[] files) {
        byte[] installer = Bytes("neoforge installer " + NeoForge);
        // The installer is published at NeoForge's maven path, and its SHA-256 goes into the
        // manifest's loader block.
        Net.Publish("https://maven.neoforged.net/releases/net/neoforged/neoforge/" + NeoForge + "/neoforge-" + NeoForge + "-installer.jar", installer);
        // Every release carries the mod and the four theme files. The mod and the banner include
        // the version in their text, so tests can tell which release is installed.
        var all = new List<object> { Hosted("mods/example.jar", "mod " + version), Hosted("obdedex/theme/theme.json", "{}"), Hosted("obdedex/theme/banner.png", "banner " + version), Hosted("obdedex/theme/logo.png", "logo"), Hosted("obdedex/theme/panorama.png", "panorama") };
        all.AddRange(files);
        // The manifest names Minecraft 1.21.1 with NeoForge, Java 25, the release channel and
        // managed-files scope. Its presentation block holds the game server.
        string payload = Json.Write(new { schemaVersion = 1, kind = "obdedex-modpack", status = "published", minecraft = "1.21.1", loader = new { name = "neoforge", version = NeoForge, installerSha256 = Atomic.HashBytes(installer) }, java = new { major = 25 }, version, channel = "release", scope = "managed-files", files = all, presentation = new { title = "OBDEDEX RPG", version, gameServer = "play.obdedex.test" } });
        Net.Release("release", payload);
        return payload;
    }
    public async Task SignIn() { await Controller.SignInAsync(); }
    /// <summary>
    /// Polls every 50 ms, up to 200 times (about ten seconds). It returns without error on timeout,
    /// so the assertions that follow report the failure.
    /// </summary>
    public static async Task Until(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50); }
    /// <summary>
    /// Only an IOException during deletion is swallowed, so a file still held open does not fail
    /// the test.
    /// </summary>
    public void Dispose() { Controller.Dispose(); try { Directory.Delete(Root, true); } catch (IOException) { } }
}
}
