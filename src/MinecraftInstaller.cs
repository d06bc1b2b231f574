/*
 * Turns a pack manifest into a ready-to-launch game for one fixed base game version on Windows.
 * PrepareAsync does the work in order. It ensures a Java runtime and fetches the base version JSON
 * and client jar. It runs the mod loader installer once per loader version. It then merges both
 * library lists, downloads and checks each file, extracts natives and fetches asset objects.
 * Allowed filters library and argument entries by their rules, and Arguments and JvmArguments
 * flatten the argument lists of both version JSONs into what the returned PreparedGame carries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex
{
    /// <summary>
    /// Keeps only the shared web client, runtime, log and data folder between calls, so every value
    /// a launcher needs comes back in the PreparedGame.
    /// </summary>
    public sealed class MinecraftInstaller : IGamePreparer
    {
        private readonly Web web;
        private readonly JavaRuntime runtime;
        private readonly AppLog log;
        /// <summary>
        /// Holds the cache for the installer download, while game files go under the settings' game
        /// directory.
        /// </summary>
        private readonly string dataRoot;
        public MinecraftInstaller(Web web, JavaRuntime runtime, AppLog log, string dataRoot)
        { this.web = web; this.runtime = runtime; this.log = log; this.dataRoot = dataRoot; }
        /// <summary>
        /// Reads the rules as an ordered list in which the last matching rule decides. An entry
        /// with no rules is always allowed, and one whose rules all fail to match is refused.
        /// </summary>
        public static bool Allowed(Dictionary<string, object> item)
        {
            var rules = Json.List(item, "rules");
            if (rules.Count == 0) return true;
            bool allowed = false;
            foreach (var raw in rules)
            {
                var rule = Json.Map(raw);
                var os = Json.Map(rule, "os");
                string name = Json.Str(os, "name", "");
                string arch = Json.Str(os, "arch", "");
                string version = Json.Str(os, "version", "");
                // A rule without an os block matches everywhere; a name or arch it does give must
                // be windows or one of the two 64-bit x86 names.
                bool matches = (name == "" || name == "windows") && (arch == "" || arch == "x86_64" || arch == "amd64");
                if (version != "") matches &= Regex.IsMatch(Environment.OSVersion.Version.ToString(), version);
                // Optional launcher features are never enabled, so a rule that requires one does not match.
                foreach (var feature in Json.Map(rule, "features"))
                    if (!(feature.Value is bool flag) || flag) matches = false;
                // Example: an allow rule without os followed by a disallow for osx leaves allowed
                // true, because the second rule does not match and changes nothing.
                if (matches) allowed = Json.Str(rule, "action", "") == "allow";
            }
            return allowed;
        }
        /// <summary>
        /// Flattens one group, game or jvm, of the manifest's arguments. Plain strings pass
        /// through, and object entries are kept only if their rules allow them, adding one string
        /// or every element of an array value. A manifest without an arguments section yields an
        /// empty list.
        /// </summary>
        public static List<string> Arguments(Dictionary<string, object> manifest, string group)
        {
            var result = new List<string>();
            var section = Json.Map(manifest, "arguments");
            foreach (var raw in Json.List(section, group))
            {
                if (raw is string value) { result.Add(value); continue; }
                var obj = Json.Map(raw);
                if (!Allowed(obj)) continue;
                object item;
                if (!obj.TryGetValue("value", out item)) continue;
                if (item is string text) result.Add(text);
                else if (item is IEnumerable many) result.AddRange(many.Cast<object>().Select(x => Convert.ToString(x)));
            }
            return result;
        }
        /// <summary>
        /// Joins the base JVM arguments with the loader's and makes sure any ignoreList property
        /// also names the client jar file.
        /// </summary>
        public static List<string> JvmArguments(Dictionary<string, object> vanilla, Dictionary<string, object> loader, string clientJar)
        {
            var result = Arguments(vanilla, "jvm");
            result.AddRange(Arguments(loader, "jvm"));
            string clientName = Path.GetFileName(clientJar);
            for (int i = 0; i < result.Count; i++)
            {
                if (!result[i].StartsWith("-DignoreList=", StringComparison.Ordinal)) continue;
                string list = result[i].Substring("-DignoreList=".Length);
                var names = list.Split(',');
                // Example: with -DignoreList=a.jar,b.jar and client 1.21.1.jar the entry becomes
                // -DignoreList=a.jar,b.jar,1.21.1.jar. An empty list gets no leading comma, and a
                // name already present in any case is left alone.
                if (!names.Contains(clientName, StringComparer.OrdinalIgnoreCase))
                    result[i] = result[i] + (list.Length == 0 ? "" : ",") + clientName;
            }
            return result;
        }
        /// <summary>
        /// Finds the fixed version in the public version manifest and stores its JSON under
        /// versions, checked against the listed SHA1; the size is passed as -1 because the manifest
        /// entry gives none.
        /// </summary>
        private async Task<Dictionary<string, object>> Vanilla(string root, CancellationToken token)
        {
            var manifest = await web.ObjectAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", token).ConfigureAwait(false);
            var version = Json.List(manifest, "versions").Select(Json.Map).FirstOrDefault(v => Json.Str(v, "id", "") == "1.21.1");
            if (version == null) throw new UserError("Minecraft 1.21.1 sürüm bilgisi bulunamadı.");
            string local = SafePath.Inside(root, "versions/1.21.1/1.21.1.json");
            await web.DownloadAsync(Json.Str(version, "url", ""), local, -1, "SHA1", Json.Str(version, "sha1", ""), null, token).ConfigureAwait(false);
            return Json.Object(File.ReadAllText(local, Encoding.UTF8));
        }
        /// <summary>
        /// Returns the local path, under root, of a file described by a download object, using
        /// fallback when the object has no path.
        /// </summary>
        private async Task<string> Artifact(Dictionary<string, object> artifact, string root, string fallback, CancellationToken token)
        {
            string path = Json.Str(artifact, "path", fallback);
            string url = Json.Str(artifact, "url", "");
            string local = SafePath.Inside(root, path);
            // Without both a url and a sha1 nothing can be fetched or checked, so the file must
            // already exist locally, as files written by the loader installer do; otherwise the
            // run stops with an error.
            if (url == "" || Json.Str(artifact, "sha1", "") == "")
            {
                if (!File.Exists(local)) throw new UserError("Oyun kütüphanesi eksik: " + path);
                return local;
            }
            await web.DownloadAsync(url, local, Json.Num(artifact, "size", -1), "SHA1", Json.Str(artifact, "sha1", ""), null, token).ConfigureAwait(false);
            return local;
        }
        /// <summary>
        /// Builds a repository path from group:artifact:version[:classifier]. For example,
        /// org.ow2.asm:asm:9.7 gives org/ow2/asm/asm/9.7/asm-9.7.jar, and a fourth part x gives
        /// asm-9.7-x.jar.
        /// </summary>
        private static string CoordinatePath(string name)
        {
            var p = name.Split(':'); if (p.Length < 3 || p.Length > 4) throw new UserError("Kütüphane adı desteklenmiyor.");
            return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + p[1] + "-" + p[2] + (p.Length == 4 ? "-" + p[3] : "") + ".jar";
        }
        /// <summary>
        /// Keys a library by group, artifact and classifier but not version, so a:b:1.0 and a:b:2.0
        /// share key a:b while a:b:1.0:natives-windows keys as a:b:natives-windows.
        /// </summary>
        private static string CoordinateKey(string name)
        {
            var p = name.Split(':'); return p.Length < 2 ? name : p[0] + ":" + p[1] + (p.Length > 3 ? ":" + p[3] : "");
        }
        public async Task<PreparedGame> PrepareAsync(Settings settings, PackManifest pack, Action<string, double> progress, CancellationToken token)
        {
            // The runtime is ensured first because the loader installer below is run with it.
            string root = settings.GameDirectory; SafePath.Check(root); Directory.CreateDirectory(root);
            string java = await runtime.EnsureAsync(settings, progress, token).ConfigureAwait(false);
            if (progress != null) progress.Invoke("Minecraft hazırlanıyor", 0.1);
            var vanilla = await Vanilla(root, token).ConfigureAwait(false);
            string client = await Artifact(Json.Map(Json.Map(vanilla, "downloads"), "client"), root, "versions/1.21.1/1.21.1.jar", token).ConfigureAwait(false);
            string versionId = "neoforge-" + pack.NeoForge;
            string versionJson = SafePath.Inside(root, "versions/" + versionId + "/" + versionId + ".json");
            string marker = SafePath.Inside(root, ".obdedex/neoforge-" + pack.NeoForge + ".ready");
            // The installer runs only when the loader's version JSON or the ready marker is
            // missing. The marker is written only after the JSON appears, so a failed or
            // interrupted install is retried on the next call.
            if (!File.Exists(versionJson) || !File.Exists(marker))
            {
                if (progress != null) progress.Invoke("NeoForge hazırlanıyor", 0.2);
                var payload = Json.Object(pack.Payload);
                string installerHash = Json.Str(Json.Map(payload, "loader"), "installerSha256", "");
                // When the pack payload gives no installer hash, a built-in one is used for a
                // single loader version only; any other version without a hash fails the format
                // check below.
                if (installerHash == "" && pack.NeoForge == "21.1.265")
                    installerHash = "a547ccc30a80a675d1c61d04b55d10c45c39a86971e09731482c50a24399d1a2";
                if (!Regex.IsMatch(installerHash, "^[0-9a-f]{64}$"))
                    throw new UserError("NeoForge kurucusunun sabit doğrulama özeti manifestte eksik.");
                // The hash is part of the cached file name, so a different expected hash never
                // reuses an earlier download.
                string installer = SafePath.Inside(dataRoot, "downloads/neoforge-" + pack.NeoForge + "-" + installerHash + ".jar");
                await web.DownloadAsync("https://maven.neoforged.net/releases/net/neoforged/neoforge/" + pack.NeoForge + "/neoforge-" + pack.NeoForge + "-installer.jar", installer, -1, "SHA256", installerHash, null, token).ConfigureAwait(false);
                string profiles = Path.Combine(root, "launcher_profiles.json"); SafePath.Check(profiles);
                // An existing profiles file is left untouched, and only a missing one is created
                // with an empty profiles map.
                if (!File.Exists(profiles)) Atomic.Write(profiles, "{\"profiles\":{}}");
                await ProcessRunner.CaptureAsync(java, new[] { "-jar", installer, "--installClient", root }, root, 900, token).ConfigureAwait(false);
                if (!File.Exists(versionJson)) throw new UserError("NeoForge hazırlığı tamamlanamadı.");
                Atomic.Write(marker, installerHash);
            }
            var loader = Json.Object(File.ReadAllText(versionJson, Encoding.UTF8));
            // Refuses a loader JSON whose id or parent version differs from the expected ones, so
            // a stale or unrelated file is not launched.
            if (Json.Str(loader, "id", "") != versionId || Json.Str(loader, "inheritsFrom", "") != "1.21.1") throw new UserError("Kurulan NeoForge sürümü eşleşmiyor.");
            var all = new Dictionary<string, Dictionary<string, object>>();
            // Base libraries go in first and loader libraries after, so a loader entry with the
            // same key replaces the base one and its version wins.
            foreach (var raw in Json.List(vanilla, "libraries").Concat(Json.List(loader, "libraries")))
            { var item = Json.Map(raw); all[CoordinateKey(Json.Str(item, "name", ""))] = item; }
            string libraries = Path.Combine(root, "libraries");
            string natives = SafePath.Inside(root, ".obdedex/natives/" + versionId);
            Directory.CreateDirectory(natives);
            var classpath = new List<string>(); int done = 0;
            foreach (var item in all.Values)
            {
                // Disallowed entries are skipped before any download and do not advance the count,
                // so progress can stop short of 0.60.
                token.ThrowIfCancellationRequested(); if (!Allowed(item)) continue;
                var downloads = Json.Map(item, "downloads"); var artifactObject = Json.Map(downloads, "artifact"); string fallback = CoordinatePath(Json.Str(item, "name", ""));
                string artifact = await Artifact(artifactObject, libraries, fallback, token).ConfigureAwait(false); classpath.Add(artifact);
                // Libraries whose coordinate names a Windows natives classifier are both extracted
                // and put on the classpath.
                if (Json.Str(item, "name", "").Contains(":natives-windows")) JavaRuntime.Extract(artifact, natives, true);
                // Entries of the older form instead map the OS to a classifier name, with ${arch}
                // replaced by 64. That classifier's file is extracted but not added to the
                // classpath.
                string classifierName = Json.Str(Json.Map(item, "natives"), "windows", "").Replace("${arch}", "64");
                if (classifierName != "")
                {
                    var classifier = Json.Map(Json.Map(downloads, "classifiers"), classifierName);
                    string nativeArtifact = await Artifact(classifier, libraries, fallback, token).ConfigureAwait(false);
                    JavaRuntime.Extract(nativeArtifact, natives, true);
                }
                // Example: after 40 of 80 entries, progress is 0.25 + 0.35 * 40 / 80 = 0.425.
                done++; if (progress != null) progress.Invoke("Oyun kütüphaneleri doğrulanıyor", 0.25 + 0.35 * done / Math.Max(1, all.Count));
            }
            // The client jar goes last, after every library.
            classpath.Add(client);
            var assetIndex = Json.Map(vanilla, "assetIndex"); string assetId = Json.Str(assetIndex, "id", "");
            string indexPath = await Artifact(assetIndex, Path.Combine(root, "assets"), "indexes/" + assetId + ".json", token).ConfigureAwait(false);
            var objects = Json.Map(Json.Object(File.ReadAllText(indexPath, Encoding.UTF8)), "objects");
            done = 0;
            foreach (var entry in objects)
            {
                token.ThrowIfCancellationRequested(); var value = Json.Map(entry.Value); string hash = Json.Str(value, "hash", "");
                // Only 40-character lowercase hex hashes pass, which keeps the folder prefix and
                // file name below free of path separators.
                if (!Regex.IsMatch(hash, "^[a-f0-9]{40}$")) throw new UserError("Minecraft varlık özeti geçersiz.");
                // Objects are stored by hash, with its first two characters as the folder, so hash
                // ab12... goes to assets/objects/ab/ab12...; the URL uses the same layout.
                string local = SafePath.Inside(root, "assets/objects/" + hash.Substring(0, 2) + "/" + hash);
                await web.DownloadAsync("https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash, local, Json.Num(value, "size", -1), "SHA1", hash, null, token).ConfigureAwait(false);
                // Progress is reported every 20 objects, rising from 0.6 toward 0.95.
                done++; if (progress != null && done % 20 == 0) progress.Invoke("Minecraft varlıkları doğrulanıyor", 0.6 + 0.35 * done / Math.Max(1, objects.Count));
            }
            var jvm = JvmArguments(vanilla, loader, client);
            var game = Arguments(vanilla, "game"); game.AddRange(Arguments(loader, "game"));
            string configPath = "";
            var loggingClient = Json.Map(Json.Map(vanilla, "logging"), "client");
            var logFile = Json.Map(loggingClient, "file");
            // The logging config is fetched only when the base JSON names one, and its argument is
            // then added with ${path} replaced by the local file.
            if (logFile.Count > 0)
            {
                configPath = await Artifact(logFile, Path.Combine(root, "assets"), "log_configs/" + Json.Str(logFile, "id", ""), token).ConfigureAwait(false);
                jvm.Add(Json.Str(loggingClient, "argument", "").Replace("${path}", configPath));
            }
            log.Write("Minecraft 1.21.1 ve NeoForge " + pack.NeoForge + " dosyaları hazırlandı.");
            // The variables fill the ${...} placeholders in the argument lists. The classpath is
            // joined with the platform path separator, which is a semicolon on Windows.
            return new PreparedGame { Java = java, Root = root, VersionId = versionId, MainClass = Json.Str(loader, "mainClass", ""), JvmArguments = jvm, GameArguments = game, Variables = new Dictionary<string, string>
            {
                { "version_name", versionId }, { "game_directory", root }, { "assets_root", Path.Combine(root, "assets") }, { "assets_index_name", assetId },
                { "natives_directory", natives }, { "launcher_name", "ObdeDex" }, { "launcher_version", Program.Version }, { "classpath", string.Join(Path.PathSeparator.ToString(), classpath) }, { "classpath_separator", Path.PathSeparator.ToString() },
                { "library_directory", libraries }
            } };
        }
    }
}
