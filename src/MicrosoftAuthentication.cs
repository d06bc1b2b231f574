/*
 * Verifies a personal Microsoft ID token by checking its claims and then its RS256 signature
 * against signing keys fetched and cached from the consumers key endpoint, and returns cleaned
 * display details. Separately, MicrosoftRuntime downloads a package under a lock, hash-checks it,
 * pulls out two binaries plus a license, and binds them. ProcessRunner builds quoted command
 * lines, runs a helper, and returns its stdout followed by its stderr. It fails on timeout,
 * cancellation or a non-zero exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex
{
    public sealed class MicrosoftIdentity
    {
        public string Subject { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Picks the first non-empty of Name, Email and Username, and falls back to a fixed label
        /// when all three are empty.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name)) return Name;
                if (!string.IsNullOrEmpty(Email)) return Email;
                return string.IsNullOrEmpty(Username) ? "Microsoft hesabı" : Username;
            }
        }
    }

    /// <summary>
    /// One instance keeps a key cache, so reusing it across calls avoids refetching keys for 15
    /// minutes.
    /// </summary>
    public sealed class MicrosoftIdentityVerifier
    {
        public const string Tenant = "9188040d-6c67-4c5b-b112-36a304b66dad";
        public const string Issuer = "https://login.microsoftonline.com/" + Tenant + "/v2.0";
        public const string KeysUrl = "https://login.microsoftonline.com/consumers/discovery/v2.0/keys";
        private readonly Web web;
        private Dictionary<string, object> keys;
        private DateTime keysUntil;
        public MicrosoftIdentityVerifier(Web web) { this.web = web; }
        /// <summary>
        /// Accepts only ASCII letters, digits, '-' and '_', so '=' padding is rejected. It maps to
        /// standard base64 and re-pads: a 6-character value is padded to (6+3)/4*4 = 8.
        /// </summary>
        private static byte[] Decode(string value)
        {
            if (value.Length > 65536 || value.Any(c => (!char.IsLetterOrDigit(c) || c >= 128) && c != '-' && c != '_')) throw new UserError("Microsoft kimlik yanıtı geçersiz.");
            string normal = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(normal.PadRight((normal.Length + 3) / 4 * 4, '='));
        }
        /// <summary>
        /// Drops control characters before cutting to the limit, then trims, so the result can be
        /// shorter than the limit.
        /// </summary>
        private static string Display(string value, int maximum) { return new string((value ?? "").Where(c => !char.IsControl(c)).Take(maximum).ToArray()).Trim(); }
        private static UserError Invalid() { return new UserError("Microsoft hesap kimliği doğrulanamadı. Hesap bağlantısını yeniden dene."); }
        /// <summary>
        /// The token is split and decoded first. Header and claims are then checked before any key
        /// is fetched, so malformed or expired tokens fail without a network call. Any failure
        /// surfaces as the same generic error.
        /// </summary>
        public async Task<MicrosoftIdentity> VerifyAsync(string jwt, string clientId, string nonce, string previousSubject, CancellationToken token)
        {
            Dictionary<string, object> header, claims; byte[] signature; string[] parts;
            try {
                if (string.IsNullOrEmpty(jwt) || jwt.Length > 65536) throw Invalid();
                parts = jwt.Split('.'); if (parts.Length != 3) throw Invalid();
                header = Json.Object(Encoding.UTF8.GetString(Decode(parts[0]))); claims = Json.Object(Encoding.UTF8.GetString(Decode(parts[1]))); signature = Decode(parts[2]);
            } catch { throw Invalid(); }
            // Unix seconds, compared with exp, nbf and iat.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string subject = Json.Str(claims, "sub", ""), kid = Json.Str(header, "kid", "");
            // Allows 60 seconds of clock skew both ways. An exp 30 seconds in the past still
            // passes, but one 61 seconds past fails. The audience is compared as a parsed Guid, so
            // letter case in clientId does not matter.
            if (Json.Str(header, "alg", "") != "RS256" || kid.Length == 0 || Json.Str(claims, "iss", "") != Issuer || Json.Str(claims, "tid", "") != Tenant || !Guid.TryParse(Json.Str(claims, "aud", ""), out Guid aud) || !Guid.TryParse(clientId, out Guid expectedClient) || aud != expectedClient || Json.Num(claims, "exp", 0) <= now - 60 || Json.Num(claims, "nbf", 0) > now + 60 || Json.Num(claims, "iat", 0) > now + 60 || subject.Length == 0 || subject.Length > 256) throw Invalid();
            // A null nonce skips the check. Otherwise the comparison goes through
            // Authentication.FixedEquals.
            if (nonce != null && !Authentication.FixedEquals(Json.Str(claims, "nonce", ""), nonce)) throw Invalid();
            // Ties a reconnect to the same account: once a subject is known, a token for another
            // subject is rejected.
            if (!string.IsNullOrEmpty(previousSubject) && subject != previousSubject) throw Invalid();
            Dictionary<string, object> key = null;
            // The first pass uses the cached set while it is still fresh. The second pass always
            // refetches, so a key id missing from a stale or rotated set gets one more try.
            for (int attempt = 0; attempt < 2 && key == null; attempt++)
            {
                if (keys == null || keysUntil <= DateTime.UtcNow || attempt > 0) { keys = await web.ObjectAsync(KeysUrl, token).ConfigureAwait(false); keysUntil = DateTime.UtcNow.AddMinutes(15); }
                // A key without a "use" field counts as a signing key.
                key = Json.List(keys, "keys").Select(Json.Map).FirstOrDefault(k => Json.Str(k, "kid", "") == kid && Json.Str(k, "kty", "") == "RSA" && Json.Str(k, "use", "sig") == "sig");
            }
            if (key == null) throw Invalid();
            // The key's issuer may carry a {tenantid} placeholder. It is filled in before
            // comparing, and an empty issuer is not checked.
            string issuer = Json.Str(key, "issuer", "").Replace("{tenantid}", Tenant); if (issuer.Length > 0 && issuer != Issuer) throw Invalid();
            try
            {
                byte[] modulus = Decode(Json.Str(key, "n", "")), exponent = Decode(Json.Str(key, "e", ""));
                // Limits the modulus to 256 to 512 bytes, which is 2048 to 4096 bits.
                if (modulus.Length < 256 || modulus.Length > 512 || exponent.Length == 0 || exponent.Length > 8) throw Invalid();
                // The signature covers the raw base64url header and payload text joined by a dot,
                // not the decoded JSON.
                using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent }); if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), CryptoConfig.MapNameToOID("SHA256"), signature)) throw Invalid(); }
            } catch { throw Invalid(); }
            return new MicrosoftIdentity { Subject = subject, Name = Display(Json.Str(claims, "name", ""), 200), Email = Display(Json.Str(claims, "email", ""), 320), Username = Display(Json.Str(claims, "preferred_username", ""), 320) };
        }
    }

    /// <summary>
    /// The binaries count as present only when all three files exist and both DLL hashes match.
    /// Otherwise the package is fetched again.
    /// </summary>
    public static class MicrosoftRuntime
    {
        public const string Url = "https://api.nuget.org/v3-flatcontainer/microsoft.identity.client.nativeinterop/0.20.6/microsoft.identity.client.nativeinterop.0.20.6.nupkg";
        public const string PackageHash = "3db68ddb526eba1e5f9dfa7ce2e5fe42d19727436614611013f5a3ca59d60fc3";
        public const string ManagedHash = "6149fc8fd0f1d5d4a55e90d17e98af3a0daed6af64510c03665dfff34f85be7e";
        public const string NativeHash = "060ff9a4d78ed94498618b0b5255f0cc17693cd4a436a23de759dfc79daed21d";
        /// <summary>
        /// Serializes PrepareAsync across all callers, so concurrent calls do not download or write
        /// the same files at once.
        /// </summary>
        private static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private static string Folder(string root) { return SafePath.Inside(root, "components/wam-0.20.6"); }
        private static bool Valid(string root)
        {
            string folder = Folder(root), managed = SafePath.Inside(folder, "Microsoft.Identity.Client.NativeInterop.dll"), native = SafePath.Inside(folder, "msalruntime.dll");
            return File.Exists(managed) && File.Exists(native) && Atomic.Hash(managed, "SHA256") == ManagedHash && Atomic.Hash(native, "SHA256") == NativeHash && File.Exists(SafePath.Inside(folder, "LICENSE"));
        }
        public static void BindExisting(string root)
        {
            if (!Valid(root)) throw new UserError("Windows hesap bileşeni hazır değil; Microsoft hesabını yeniden bağla.");
            EmbeddedDependencies.BindRuntime(Folder(root));
        }
        /// <summary>
        /// After waiting on the gate it returns early if the files already validate. Otherwise it
        /// downloads, extracts and then binds, which re-validates what was written.
        /// </summary>
        public static async Task PrepareAsync(string root, Web web, CancellationToken token)
        {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (Valid(root)) { BindExisting(root); return; }
                string package = SafePath.Inside(root, "components/nativeinterop-0.20.6.nupkg");
                // The package hash is checked by the download helper, and each extracted DLL is
                // hashed again by itself.
                await web.DownloadAsync(Url, package, 20_797_364, "SHA256", PackageHash, null, token).ConfigureAwait(false);
                using (var archive = ZipFile.OpenRead(package))
                {
                    Extract(archive, "lib/net462/Microsoft.Identity.Client.NativeInterop.dll", SafePath.Inside(Folder(root), "Microsoft.Identity.Client.NativeInterop.dll"), ManagedHash);
                    Extract(archive, "runtimes/win-x64/native/msalruntime.dll", SafePath.Inside(Folder(root), "msalruntime.dll"), NativeHash);
                    // The license is written without a hash check, but Valid still requires it to
                    // exist.
                    Extract(archive, "LICENSE", SafePath.Inside(Folder(root), "LICENSE"), null);
                }
                BindExisting(root);
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Rejects missing entries and entries larger than 4,194,304 bytes (4 MiB). The file is
        /// hashed in memory, so a mismatch leaves the target untouched.
        /// </summary>
        private static void Extract(ZipArchive archive, string name, string target, string hash)
        {
            ZipArchiveEntry entry = archive.GetEntry(name); if (entry == null || entry.Length < 1 || entry.Length > 4_194_304) throw new UserError("Microsoft hesap bileşeni paketi eksik veya boyutu geçersiz.");
            using (var input = entry.Open()) using (var stream = new MemoryStream()) { input.CopyTo(stream); byte[] value = stream.ToArray(); if (hash != null && Atomic.HashBytes(value) != hash) throw new UserError("Microsoft hesap bileşeni dosyası doğrulanamadı."); Atomic.WriteBytes(target, value); }
        }
    }

    public static class ProcessRunner
    {
        /// <summary>
        /// Follows Windows argument-parsing rules. Backslashes before a quote are doubled and the
        /// quote is escaped, so a\"b becomes "a\\\"b". Empty or blank values become quoted strings,
        /// for example "".
        /// </summary>
        public static string Quote(string value)
        {
            if (value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"')) return value;
            StringBuilder result = new StringBuilder("\""); int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; }
                else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); slashes = 0; }
                else { result.Append('\\', slashes); slashes = 0; result.Append(c); }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. "C:\my
            // dir\" ends in \\".
            result.Append('\\', slashes * 2); result.Append('"'); return result.ToString();
        }

        public static ProcessStartInfo Info(string executable, IEnumerable<string> arguments, string directory)
        {
            var info = new ProcessStartInfo { FileName = executable, Arguments = string.Join(" ", arguments.Select(Quote)), WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Removes these variables from the inherited environment so the child does not pick
            // them up from the parent.
            foreach (string name in new[] { "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "_JAVA_OPTIONS", "CLASSPATH" }) info.EnvironmentVariables.Remove(name);
            return info;
        }
        public static async Task<string> CaptureAsync(string executable, IEnumerable<string> arguments, string directory, int seconds, CancellationToken token)
        {
            using (var process = new Process { StartInfo = Info(executable, arguments, directory) })
            {
                process.Start();
                // Both streams start reading before the wait, so a child that fills a pipe cannot
                // block forever.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                Task<bool> wait = Task.Run(() => process.WaitForExit(seconds * 1000));
                // Cancellation kills the process, which makes the wait return. The later check
                // then throws OperationCanceledException.
                using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch { } }))
                {
                    // On timeout the process is killed and a user error is raised instead of
                    // returning partial output.
                    if (!await wait.ConfigureAwait(false)) { try { process.Kill(); } catch { } throw new UserError("İşlem zamanında yanıt vermedi."); }
                    token.ThrowIfCancellationRequested();
                    // Stdout comes first and stderr is appended after it. The two are not
                    // interleaved.
                    string result = await output.ConfigureAwait(false) + await error.ConfigureAwait(false);
                    if (process.ExitCode != 0) throw new UserError("Hazırlık işlemi tamamlanamadı (kod " + process.ExitCode + ").");
                    return result;
                }
            }
        }
    }
}
