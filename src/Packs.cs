/*
 * Turns a signed pack manifest into a checked file list and finds a download address for each
 * file. VerifyEnvelope checks the envelope's publisher key, payload hash and RSA signature, then
 * passes the decoded payload to Parse. Parse rejects anything outside the Minecraft 1.21.1,
 * NeoForge and Java 25 target and checks each file's path, hashes, size, policy, licence and
 * provider record. PlatformSources later maps a parsed file's provider record to an HTTPS address,
 * querying Modrinth or the deployment's API where needed and refusing replies that do not match
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeDex
{
    public sealed class PackFile
    {
        public string Path;
        public string Sha256;
        public string Sha512;
        /// <summary>
        /// Parse defaults a missing size to -1, which fails its range check, so every parsed file
        /// declares 0 to 512 MiB.
        /// </summary>
        public long Size;
        public string Side;
        /// <summary>
        /// Parse leaves only "replace" or "seed" here and defaults a missing policy to "replace".
        /// </summary>
        public string Policy;
        /// <summary>
        /// Both Parse and PlatformSources dispatch on this record's "provider" key.
        /// </summary>
        public Dictionary<string, object> Source;
    }

    public sealed class PackManifest
    {
        public string Payload, Version, Channel, NeoForge;
        public List<PackFile> Files = new List<PackFile>();

        /// <summary>
        /// Header fields are read before they are checked, and any failed check throws UserError,
        /// so no partial manifest is returned. allowDraft admits status "draft" besides
        /// "published".
        /// </summary>
        public static PackManifest Parse(string payload, bool allowDraft = false)
        {
            var root = Json.Object(payload);
            var manifest = new PackManifest
            {
                Payload = payload,
                Version = Json.Str(root, "version", ""),
                Channel = Json.Str(root, "channel", ""),
                NeoForge = Json.Str(Json.Map(root, "loader"), "version", "")
            };
            if (Json.Num(root, "schemaVersion", 0) != 1 || Json.Str(root, "kind", "") != "obdedex-modpack")
                throw new UserError("Paket manifesti desteklenmiyor.");
            if (Json.Str(root, "status", "") != "published" && (!allowDraft || Json.Str(root, "status", "") != "draft"))
                throw new UserError("Taslak paket oyuncuya kurulamaz.");
            // The loader version must look like 21.1.N with an optional "-beta" suffix. For
            // example, "21.1.77" and "21.1.77-beta" pass, while "21.10.1" fails.
            if (Json.Str(root, "minecraft", "") != "1.21.1" || Json.Str(Json.Map(root, "loader"), "name", "") != "neoforge" ||
                !Regex.IsMatch(manifest.NeoForge, @"^21\.1\.[0-9]+(?:-beta)?$") || Json.Num(Json.Map(root, "java"), "major", 0) != 25)
                throw new UserError("Paket Minecraft 1.21.1 / NeoForge / Java 25 hedefiyle eşleşmiyor.");
            if (!Regex.IsMatch(manifest.Version, @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$") ||
                !new[] { "release", "dev", "alpha", "beta", "stable" }.Contains(manifest.Channel))
                throw new UserError("Paket sürümü veya kanalı geçersiz.");
            // Only the part before '+' is checked for a prerelease hyphen. On stable or release,
            // "1.4.0+build-7" is accepted and "1.4.0-rc.1" is rejected.
            if ((manifest.Channel == "stable" || manifest.Channel == "release") && manifest.Version.Split('+')[0].Contains("-"))
                throw new UserError("Release sürümünde ön sürüm eki olamaz.");
            string scope = Json.Str(root, "scope", "");
            if (scope != "mods-only" && scope != "managed-files") throw new UserError("Dosya kapsamı desteklenmiyor.");
            // The comparison ignores case, so "mods/A.jar" after "mods/a.jar" is rejected as a
            // duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in Json.List(root, "files"))
            {
                Dictionary<string, object> source = Json.Map(item);
                string p = Json.Str(source, "path", "");
                // Runs the managed-path checks against a throwaway root under the temp folder. The
                // returned path is discarded, and any exception raised ends parsing.
                SafePath.Managed(Path.Combine(Path.GetTempPath(), "sg-manifest-validation"), p);
                // The "mods/" prefix must use a forward slash and lowercase, while ".jar" matches
                // in any case.
                if (scope == "mods-only" && (!p.StartsWith("mods/") || !p.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
                    throw new UserError("Mod kapsamına oyun dışı dosya eklenemez.");
                PackFile f = new PackFile { Path = p, Sha256 = Json.Str(source, "sha256", ""), Sha512 = Json.Str(source, "sha512", ""),
                    Size = Json.Num(source, "size", -1), Side = Json.Str(source, "side", ""),
                    Policy = Json.Str(source, "policy", "replace"), Source = Json.Map(source, "source") };
                // Sha256 must be exactly 64 lowercase hex characters, so uppercase digests are
                // rejected.
                if (!seen.Add(p) || !Regex.IsMatch(f.Sha256, "^[0-9a-f]{64}$") || f.Size < 0 ||
                    f.Size > 512L * 1024 * 1024 || !new[] { "client", "server", "both" }.Contains(f.Side))
                    throw new UserError("Paket dosyası geçersiz veya yinelenmiş: " + p);
                if (f.Sha512.Length > 0 && !Regex.IsMatch(f.Sha512, "^[0-9a-f]{128}$")) throw new UserError("Dosya SHA-512 özeti geçersiz.");
                if (f.Policy != "replace" && f.Policy != "seed") throw new UserError("Dosya politikası desteklenmiyor.");
                // Config files and the three options files must use the "seed" policy.
                if (p.StartsWith("config/") || p == "options.txt" || p == "optionsof.txt" || p == "optionsshaders.txt")
                    if (f.Policy != "seed") throw new UserError("Oyuncu tercihleri yalnız ilk kurulum varsayılanı olarak eklenebilir.");
                string provider = Json.Str(f.Source, "provider", "");
                // Every provider needs a licence entry before its own checks run.
                if (string.IsNullOrWhiteSpace(Json.Str(f.Source, "license", ""))) throw new UserError("Dosya lisans kaydı eksik: " + p);
                if (provider == "curseforge")
                {
                    // A missing flag counts as false and missing ids count as 0, so all three
                    // values must be present.
                    if (!Json.Bool(f.Source, "distributionAllowed", false) || Json.Num(f.Source, "projectId", 0) < 1 || Json.Num(f.Source, "fileId", 0) < 1)
                        throw new UserError("CurseForge dağıtım izni veya dosya kimliği eksik.");
                }
                else if (provider == "modrinth")
                {
                    // The SHA-512 digest is required here because ResolveAsync finds the Modrinth
                    // file by sha512 and size.
                    if (!Regex.IsMatch(Json.Str(f.Source, "projectId", ""), "^[a-zA-Z0-9]{8}$") ||
                        !Regex.IsMatch(Json.Str(f.Source, "versionId", ""), "^[a-zA-Z0-9]{8}$") || f.Sha512.Length != 128)
                        throw new UserError("Modrinth kaynak kimliği veya dosya özeti eksik.");
                }
                else if (provider == "google-drive")
                {
                    // Called only for its checks on the Drive record, and the URL is built again
                    // at download time.
                    GoogleDriveLinks.DownloadUrl(f.Source);
                    if (string.IsNullOrWhiteSpace(Json.Str(f.Source, "permissionEvidence", ""))) throw new UserError("Drive dağıtım izni kaydı eksik.");
                }
                else if (provider == "server-hosted")
                {
                    if (string.IsNullOrWhiteSpace(Json.Str(f.Source, "permissionEvidence", ""))) throw new UserError("Sunucudan dağıtım izni kaydı eksik.");
                    // When rightsBasis is present, every condition must hold. permissionForSha256
                    // ties the permission to this exact content, so changed bytes need a new
                    // record, and the grant time only has to parse.
                    if (f.Source.ContainsKey("rightsBasis") && (Json.Str(f.Source, "rightsBasis", "") != "author" || !Json.Bool(f.Source, "rightsHolderConfirmed", false) ||
                        Json.Str(f.Source, "license", "") != "All Rights Reserved" || Json.Str(f.Source, "permissionScope", "") != "obdedex-only" ||
                        Json.Str(f.Source, "permissionForSha256", "") != f.Sha256 || !DateTime.TryParse(Json.Str(f.Source, "permissionGrantedAt", ""), out DateTime grantedAt)))
                        throw new UserError("Hak sahibinin OBDEDEX dağıtım izni eksik veya dosya özetiyle eşleşmiyor.");
                }
                else if (provider == "authorized-external")
                {
                    Uri url = Web.Https(Json.Str(f.Source, "url", ""));
                    // Web.Https parses the URL first, and any query string is refused.
                    if (url.Query.Length > 0 || string.IsNullOrWhiteSpace(Json.Str(f.Source, "permissionEvidence", ""))) throw new UserError("Harici dağıtım izni veya kalıcı dosya bağlantısı eksik.");
                }
                else throw new UserError("Bilinmeyen dosya kaynağı: " + p);
                manifest.Files.Add(f);
            }
            // The list is checked for being empty or over 10000 entries only after every file has
            // passed.
            if (manifest.Files.Count == 0 || manifest.Files.Count > 10000) throw new UserError("Paket dosya listesi boş veya çok büyük.");
            var presentation = Json.Map(root, "presentation");
            // The theme checks run only when a presentation block is present. The four theme
            // assets must then reach the client with the "replace" policy.
            if (presentation.Count > 0)
            {
                var theme = ReleaseTheme.Read(presentation);
                if (theme.Version != manifest.Version) throw new UserError("Tema ve paket sürümü farklı.");
                string[] required = { "obdedex/theme/theme.json", "obdedex/theme/banner.png", "obdedex/theme/logo.png", "obdedex/theme/panorama.png" };
                foreach (string path in required) if (!manifest.Files.Any(f => f.Path == path && f.Side != "server" && f.Policy == "replace"))
                    throw new UserError("Sürüm teması dosyası eksik: " + path);
            }
            return manifest;
        }

        public static PackManifest VerifyEnvelope(byte[] bytes, Deployment config, string expectedPayloadHash)
        {
            var envelope = Json.Object(Encoding.UTF8.GetString(bytes));
            string key;
            // An unknown keyId fails before anything is decoded.
            if (!config.PublicKeys.TryGetValue(Json.Str(envelope, "keyId", ""), out key)) throw new UserError("Paketin yayıncı imzası tanınmıyor.");
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(Json.Str(envelope, "payloadBase64", "")); signature = Convert.FromBase64String(Json.Str(envelope, "signatureBase64", "")); }
            catch (FormatException) { throw new UserError("Paket imzası okunamadı."); }
            // The size cap and the caller's expected hash are checked before the signature, so a
            // wrong payload costs no RSA work.
            if (payload.Length > 8 * 1024 * 1024 || Atomic.HashBytes(payload) != expectedPayloadHash) throw new UserError("Manifest özeti eşleşmedi.");
            // PersistKeyInCsp is false, so the imported public key is not kept in a Windows key
            // container. Keys under 2048 bits are refused even when the signature is valid.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new UserError("Paket imzası doğrulanamadı."); }
            // Parse runs without allowDraft, so signed drafts are rejected here.
            return Parse(Encoding.UTF8.GetString(payload));
        }
    }

    public sealed class PlatformSources : IFileSource
    {
        private readonly Web web; private readonly Deployment config; public PlatformSources(Web web, Deployment config) { this.web = web; this.config = config; }
        /// <summary>
        /// Providers whose address follows from the record return at once. Modrinth and CurseForge
        /// need a network lookup, and any other provider throws.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ResolveAsync(PackFile file, System.Threading.CancellationToken token)
        {
            string p = Json.Str(file.Source, "provider", "");
            if (p == "google-drive") return GoogleDriveLinks.DownloadUrl(file.Source);
            // Server-hosted blobs are addressed by the file's SHA-256, not by its path.
            if (p == "server-hosted") return config.Endpoint("api/v1/blobs/" + file.Sha256);
            if (p == "authorized-external") return Web.Https(Json.Str(file.Source, "url", "")).AbsoluteUri;
            if (p == "modrinth")
            {
                string version = Json.Str(file.Source, "versionId", "");
                var release = await web.ObjectAsync("https://api.modrinth.com/v2/version/" + Uri.EscapeDataString(version), token).ConfigureAwait(false);
                // The reply must name the same version and project and list 1.21.1. The NeoForge
                // loader is required only for files under "mods/".
                if (Json.Str(release, "id", "") != version || Json.Str(release, "project_id", "") != Json.Str(file.Source, "projectId", "") ||
                    !Json.List(release, "game_versions").Any(v => Convert.ToString(v) == "1.21.1") ||
                    (file.Path.StartsWith("mods/") && !Json.List(release, "loaders").Any(v => Convert.ToString(v) == "neoforge")))
                    throw new UserError("Modrinth sürümü hedef paketle eşleşmiyor.");
                // Takes the first listed file whose sha512 and size both equal the manifest's
                // values.
                var primary = Json.List(release, "files").Select(Json.Map).FirstOrDefault(v =>
                    Json.Str(Json.Map(v, "hashes"), "sha512", "") == file.Sha512 && Json.Num(v, "size", -1) == file.Size);
                if (primary == null) throw new UserError("Modrinth üzerinde aynı dosya bulunamadı.");
                // Only the exact host cdn.modrinth.com is accepted.
                Uri url = Web.Https(Json.Str(primary, "url", "")); if (url.Host != "cdn.modrinth.com") throw new UserError("Modrinth indirme kaynağı tanınmıyor.");
                return url.AbsoluteUri;
            }
            if (p != "curseforge") throw new UserError("Dosya kaynağı çözümlenemedi.");
            // CurseForge data comes from the deployment's own endpoint. Its reply is rechecked for
            // distribution permission and for the manifest's SHA-256.
            var api = await web.ObjectAsync(config.Endpoint("api/v1/files/curseforge/" + Json.Str(file.Source, "projectId", "") + "/" + Json.Str(file.Source, "fileId", "")), token).ConfigureAwait(false);
            if (!Json.Bool(api, "distributionAllowed", false) || Json.Str(api, "sha256", "") != file.Sha256) throw new UserError("CurseForge otomatik indirmeye izin vermiyor veya dosya eşleşmedi.");
            // Any subdomain of forgecdn.net passes, but the bare forgecdn.net host lacks the
            // leading dot and fails.
            Uri download = Web.Https(Json.Str(api, "url", "")); if (!download.Host.EndsWith(".forgecdn.net", StringComparison.OrdinalIgnoreCase)) throw new UserError("CurseForge indirme kaynağı tanınmıyor.");
            return download.AbsoluteUri;
        }
    }
}
