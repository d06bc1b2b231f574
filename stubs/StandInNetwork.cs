/*
 * Stand-in for every host the launcher talks to (tests only): the deployment's API, Microsoft's key
 * set and token endpoint, Xbox Live, XSTS, Minecraft services and the session server, Mojang's
 * version and asset hosts, the NeoForge maven, Modrinth, a CurseForge CDN, Google Drive and any
 * https file a test publishes. It is an HttpMessageHandler handed to `new Web(handler)`; every
 * answer is computed from what the test publishes (files, signed releases, news, tokens it issued),
 * and anything else is a 404.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ObdeDex {
/// <summary>
/// Only the refresh_token grant with this network's ClientId is served; the Microsoft token
/// endpoint also takes other grants such as authorization_code, which this stub answers with
/// invalid_grant.
/// </summary>
public sealed class StandInPlayer { public string Subject = "ms-subject-1", Name = "Deniz", Email = "deniz@example.com", Uuid = "0f2a6c3e9b8d4f7a8c1e2d3b4a5f6e7d", GameName = "DenizMC"; public bool OwnsGame = true; }
public sealed class StandInNetwork : HttpMessageHandler {
    public const string KeyId = "release-key";
    public readonly string ApiBase;
    public readonly RSACryptoServiceProvider ReleaseKey = new RSACryptoServiceProvider(2048), IdentityKey = new RSACryptoServiceProvider(2048);
    public StandInPlayer Player = new StandInPlayer();
    public string ClientId = Guid.NewGuid().ToString();
    public bool InvalidAppRegistration;
    public NewsRepository News;
    public MinecraftStatusMonitor Servers;
    public readonly List<string> Requests = new List<string>();
    readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();
    readonly ConcurrentDictionary<string, byte[]> blobs = new ConcurrentDictionary<string, byte[]>();
    readonly ConcurrentDictionary<string, string> channels = new ConcurrentDictionary<string, string>();
    readonly ConcurrentDictionary<string, object> modrinth = new ConcurrentDictionary<string, object>(), curse = new ConcurrentDictionary<string, object>();
    /// <summary>
    /// Tokens this network issued: Microsoft access and refresh tokens and Xbox tokens map to the
    /// player's subject, Minecraft tokens to the player's uuid.
    /// </summary>
    readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
    readonly ConcurrentDictionary<string, string> challenges = new ConcurrentDictionary<string, string>(), joins = new ConcurrentDictionary<string, string>();
    public StandInNetwork(string apiBase = "https://api.obdedex.test/") { ApiBase = apiBase; ReleaseKey.PersistKeyInCsp = false; IdentityKey.PersistKeyInCsp = false; }

    public static string Sha1(byte[] bytes) { using (var sha = SHA1.Create()) return Atomic.Hex(sha.ComputeHash(bytes)); }
    public static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public string Issue(string owner) { string token = AdmissionWire.RandomHex(16); tokens[token] = owner; return token; }
    public void Forget(string token) { string owner; tokens.TryRemove(token, out owner); }

    public string Publish(string url, byte[] bytes) { files[url] = bytes; return url; }
    /// <summary>Server-hosted blobs are addressed by their SHA-256.</summary>
    public string Blob(byte[] bytes) { string hash = Atomic.HashBytes(bytes); blobs[hash] = bytes; return hash; }
    public void Modrinth(string projectId, string versionId, string fileName, byte[] bytes) {
        string url = Publish("https://cdn.modrinth.com/data/" + projectId + "/versions/" + versionId + "/" + fileName, bytes);
        string sha512; using (var sha = SHA512.Create()) sha512 = Atomic.Hex(sha.ComputeHash(bytes));
        modrinth[versionId] = new { id = versionId, project_id = projectId, game_versions = new[] { "1.21.1" }, loaders = new[] { "neoforge" }, files = new[] { new { url, size = bytes.Length, hashes = new { sha512 } } } };
    }
    public void Curse(long projectId, long fileId, string fileName, byte[] bytes) {
        string url = Publish("https://edge.forgecdn.net/files/" + fileId + "/" + fileName, bytes);
        curse[projectId + "/" + fileId] = new { distributionAllowed = true, sha256 = Atomic.HashBytes(bytes), url };
    }
    public void Drive(string fileId, byte[] bytes) { files["drive:" + fileId] = bytes; }
    /// <summary>Signs the payload with the release key and lists it on the channel.</summary>
    public void Release(string channel, string payload) {
        byte[] bytes = Encoding.UTF8.GetBytes(payload); string hash = Atomic.HashBytes(bytes);
        Publish(ApiBase + "api/v1/manifests/" + hash, Encoding.UTF8.GetBytes(Json.Write(new { keyId = KeyId, payloadBase64 = Convert.ToBase64String(bytes), signatureBase64 = Convert.ToBase64String(ReleaseKey.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) })));
        channels[channel] = hash;
    }
    /// <summary>An RS256 ID token for the player, signed with the key published at KeysUrl.</summary>
    public string IdToken(string clientId) {
        long now = AdmissionWire.Seconds(DateTime.UtcNow);
        string head = Base64Url(Encoding.UTF8.GetBytes(Json.Write(new { alg = "RS256", kid = "stand-in", typ = "JWT" })));
        string body = Base64Url(Encoding.UTF8.GetBytes(Json.Write(new { iss = MicrosoftIdentityVerifier.Issuer, tid = MicrosoftIdentityVerifier.Tenant, aud = clientId, sub = Player.Subject, name = Player.Name, email = Player.Email, exp = now + 3600, nbf = now - 5, iat = now })));
        return head + "." + body + "." + Base64Url(IdentityKey.SignData(Encoding.ASCII.GetBytes(head + "." + body), CryptoConfig.MapNameToOID("SHA256")));
    }
    /// <summary>
    /// Publishes a small Minecraft 1.21.1: the version manifest, its version JSON, client jar, one
    /// library, an asset index with one object and a logging config, all hashed as Mojang lists them.
    /// </summary>
    public void Minecraft() {
        byte[] client = Encoding.UTF8.GetBytes("client jar"), library = Encoding.UTF8.GetBytes("library jar"), asset = Encoding.UTF8.GetBytes("asset"), logging = Encoding.UTF8.GetBytes("<Configuration/>");
        string assetHash = Sha1(asset); Publish("https://resources.download.minecraft.net/" + assetHash.Substring(0, 2) + "/" + assetHash, asset);
        byte[] index = Encoding.UTF8.GetBytes(Json.Write(new { objects = new Dictionary<string, object> { { "minecraft/lang/tr_tr.json", new { hash = assetHash, size = asset.Length } } } }));
        Func<string, byte[], object> download = (url, bytes) => new { url = Publish(url, bytes), sha1 = Sha1(bytes), size = bytes.Length };
        byte[] version = Encoding.UTF8.GetBytes(Json.Write(new {
            id = "1.21.1", mainClass = "net.minecraft.client.main.Main",
            downloads = new { client = download("https://piston-data.mojang.com/v1/objects/" + Sha1(client) + "/client.jar", client) },
            libraries = new object[] { new { name = "org.ow2.asm:asm:9.7", downloads = new { artifact = new { path = "org/ow2/asm/asm/9.7/asm-9.7.jar", url = Publish("https://libraries.minecraft.net/org/ow2/asm/asm/9.7/asm-9.7.jar", library), sha1 = Sha1(library), size = library.Length } } } },
            assetIndex = new { id = "17", url = Publish("https://piston-meta.mojang.com/v1/packages/" + Sha1(index) + "/17.json", index), sha1 = Sha1(index), size = index.Length },
            logging = new { client = new { argument = "-Dlog4j.configurationFile=${path}", file = new { id = "client-1.21.2.xml", url = Publish("https://piston-data.mojang.com/v1/objects/" + Sha1(logging) + "/client-1.21.2.xml", logging), sha1 = Sha1(logging), size = logging.Length } } },
            arguments = new { game = new object[] { "--username", "${auth_player_name}", "--accessToken", "${auth_access_token}", "--gameDir", "${game_directory}" }, jvm = new object[] { "-cp", "${classpath}", new { rules = new[] { new { action = "allow", os = new { name = "osx" } } }, value = "-XstartOnFirstThread" } } }
        }));
        Publish("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", Encoding.UTF8.GetBytes(Json.Write(new { versions = new[] { new { id = "1.21.1", url = Publish("https://piston-meta.mojang.com/v1/packages/" + Sha1(version) + "/1.21.1.json", version), sha1 = Sha1(version) } } })));
    }

    static HttpResponseMessage Reply(HttpStatusCode status, object body) { return new HttpResponseMessage(status) { Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json") }; }
    static HttpResponseMessage Bytes(byte[] bytes) { var content = new ByteArrayContent(bytes); content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); return new HttpResponseMessage(HttpStatusCode.OK) { Content = content }; }
    static HttpResponseMessage Missing() { return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") }; }
    string Owner(string token) { string owner; return token != null && tokens.TryGetValue(token, out owner) ? owner : null; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        Uri uri = request.RequestUri; string url = uri.AbsoluteUri;
        lock (Requests) Requests.Add(request.Method + " " + url);
        string text = request.Content == null ? "" : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
        Dictionary<string, object> body = text.StartsWith("{") ? Json.Object(text) : new Dictionary<string, object>();
        string bearer = request.Headers.Authorization == null ? null : request.Headers.Authorization.Parameter;
        if (url.StartsWith(ApiBase, StringComparison.Ordinal)) return await Api(url.Substring(ApiBase.Length), body, cancellationToken).ConfigureAwait(false);
        switch (uri.Host + uri.AbsolutePath) {
            case "login.microsoftonline.com/consumers/discovery/v2.0/keys": {
                var key = IdentityKey.ExportParameters(false);
                // The key set holds one key, without the x5t and x5c certificate fields that the
                // Microsoft key set carries.
                return Reply(HttpStatusCode.OK, new { keys = new[] { new { kid = "stand-in", kty = "RSA", use = "sig", n = Base64Url(key.Modulus), e = Base64Url(key.Exponent), issuer = "https://login.microsoftonline.com/{tenantid}/v2.0" } } });
            }
            case "login.microsoftonline.com/consumers/oauth2/v2.0/token": {
                var form = HttpUtility.ParseQueryString(text); string subject = Owner(form["refresh_token"]);
                if (form["grant_type"] != "refresh_token" || form["client_id"] != ClientId || subject == null) return Reply(HttpStatusCode.BadRequest, new { error = "invalid_grant" });
                Forget(form["refresh_token"]);
                return Reply(HttpStatusCode.OK, new { access_token = Issue(subject), refresh_token = Issue(subject), id_token = IdToken(ClientId), expires_in = 3600 });
            }
            case "user.auth.xboxlive.com/user/authenticate": {
                string subject = Owner(Json.Str(Json.Map(body, "Properties"), "RpsTicket", "").Replace("d=", ""));
                // Xbox Live's reply also carries IssueInstant and NotAfter; this stub answers with
                // only Token and DisplayClaims, and any ticket it did not issue gets an empty 401.
                return subject == null ? Reply(HttpStatusCode.Unauthorized, new { }) : Reply(HttpStatusCode.OK, new { Token = Issue(subject), DisplayClaims = new { xui = new[] { new { uhs = "uhs-" + subject } } } });
            }
            case "xsts.auth.xboxlive.com/xsts/authorize": {
                string subject = Owner(Convert.ToString(Json.List(Json.Map(body, "Properties"), "UserTokens").FirstOrDefault()));
                return subject == null || Json.Str(body, "RelyingParty", "") != "rp://api.minecraftservices.com/" ? Reply(HttpStatusCode.Unauthorized, new { })
                    : Reply(HttpStatusCode.OK, new { Token = Issue(subject), DisplayClaims = new { xui = new[] { new { uhs = "uhs-" + subject, xid = "2535400000000001" } } } });
            }
            case "api.minecraftservices.com/launcher/login": {
                if (InvalidAppRegistration) return Reply(HttpStatusCode.Forbidden, new { errorMessage = "Invalid app registration, see https://aka.ms/AppRegInfo" });
                string[] parts = Json.Str(body, "xtoken", "").Replace("XBL3.0 x=", "").Split(';');
                string subject = parts.Length == 2 ? Owner(parts[1]) : null;
                return subject == null || parts[0] != "uhs-" + subject ? Reply(HttpStatusCode.Unauthorized, new { }) : Reply(HttpStatusCode.OK, new { access_token = Issue(Player.Uuid), expires_in = 86400 });
            }
            case "api.minecraftservices.com/minecraft/profile":
                if (Owner(bearer) != Player.Uuid) return Reply(HttpStatusCode.Unauthorized, new { });
                // The real profile reply also lists skins and capes; this stub returns only id and
                // name.
                return Player.OwnsGame ? Reply(HttpStatusCode.OK, new { id = Player.Uuid, name = Player.GameName }) : Reply(HttpStatusCode.NotFound, new { error = "NOT_FOUND" });
            case "sessionserver.mojang.com/session/minecraft/join":
                if (Owner(Json.Str(body, "accessToken", "")) != Json.Str(body, "selectedProfile", "")) return Reply(HttpStatusCode.Forbidden, new { });
                joins[Json.Str(body, "serverId", "")] = Json.Str(body, "selectedProfile", "");
                return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };
            case "drive.usercontent.google.com/download": {
                var query = HttpUtility.ParseQueryString(uri.Query); byte[] bytes;
                if (!files.TryGetValue("drive:" + query["id"], out bytes)) return Missing();
                if (query["confirm"] != Sha1(bytes).Substring(0, 12)) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html><form action=\"https://drive.usercontent.google.com/download\"><input type=\"hidden\" name=\"id\" value=\"" + query["id"] + "\"><input type=\"hidden\" name=\"confirm\" value=\"" + Sha1(bytes).Substring(0, 12) + "\"><input type=\"hidden\" name=\"uuid\" value=\"" + Guid.NewGuid().ToString("N") + "\"></form></html>", Encoding.UTF8, "text/html") };
                return Bytes(bytes);
            }
        }
        object record;
        // Version records here hold only id, project_id, game_versions, loaders and files with a
        // sha512 hash, whereas the Modrinth API also gives fields such as version_number and
        // dependencies, and a filename, primary flag and sha1 hash for each file.
        if (uri.Host == "api.modrinth.com" && uri.AbsolutePath.StartsWith("/v2/version/") && modrinth.TryGetValue(uri.AbsolutePath.Substring(12), out record)) return Reply(HttpStatusCode.OK, record);
        byte[] file;
        return files.TryGetValue(url, out file) ? Bytes(file) : Missing();
    }

    async Task<HttpResponseMessage> Api(string path, Dictionary<string, object> body, CancellationToken token) {
        string[] parts = path.Split('?')[0].Split('/');
        if (path == "api/v1/launcher-config") return Reply(HttpStatusCode.OK, new { MicrosoftClientId = ClientId, ReleaseChannel = "release" });
        if (path.StartsWith("api/v1/channels/")) { string hash; return channels.TryGetValue(parts[3], out hash) ? Reply(HttpStatusCode.OK, new { channel = parts[3], manifestUrl = ApiBase + "api/v1/manifests/" + hash, manifestSha256 = hash }) : Missing(); }
        if (path.StartsWith("api/v1/blobs/")) { byte[] blob; return blobs.TryGetValue(parts[3], out blob) ? Bytes(blob) : Missing(); }
        if (path == "api/v1/news?limit=6") return News == null ? Missing() : Reply(HttpStatusCode.OK, News.Public());
        if (path.StartsWith("api/v1/servers/") && parts.Length == 5 && parts[4] == "status") { var status = Servers == null ? null : await Servers.GetAsync(token).ConfigureAwait(false); return status == null ? Missing() : Reply(HttpStatusCode.OK, status.Data()); }
        if (path.StartsWith("api/v1/files/curseforge/")) { object record; return curse.TryGetValue(parts[4] + "/" + parts[5], out record) ? Reply(HttpStatusCode.OK, record) : Missing(); }
        if (path == "api/v1/admission/challenge") {
            string id = AdmissionWire.RandomHex(32), hash = AdmissionWire.RandomHex(20);
            challenges[id] = hash + ":" + Json.Str(body, "uuid", "");
            return Reply(HttpStatusCode.OK, new { challengeId = id, serverHash = hash });
        }
        if (path == "api/v1/admission/complete") {
            string challenge, joined;
            if (!challenges.TryGetValue(Json.Str(body, "challengeId", ""), out challenge) || !joins.TryGetValue(challenge.Split(':')[0], out joined) || joined != challenge.Split(':')[1]) return Reply(HttpStatusCode.Forbidden, new { error = "join not seen" });
            return Reply(HttpStatusCode.OK, new { ticket = AdmissionWire.RandomHex(32), uuid = joined });
        }
        byte[] file; return files.TryGetValue(ApiBase + path, out file) ? Bytes(file) : Missing();
    }
}
}
