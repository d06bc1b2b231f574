/*
 * Runs a loopback HTTP endpoint on a port the OS picks, and serves one POST /ticket request at a
 * time to the running game. The constructor starts the listener and writes the URL and a random
 * bearer secret to a per-launch JSON file. That file is limited to the current user and
 * LocalSystem, and the accept loop starts only after it is written. Run hands each connection to
 * Handle only while the single-slot semaphore is free. Handle checks the request, the pack, the
 * server and the account, then returns a ticket. Dispose cancels, stops the listener and deletes
 * the file.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex {
    public sealed class GameAdmissionBridge : IDisposable {
        private readonly TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Single slot: Run takes it without waiting, and Handle releases it in its finally, so a
        /// second concurrent caller is closed without any reply.
        /// </summary>
        private readonly SemaphoreSlim requests = new SemaphoreSlim(1, 1);
        private readonly string uuid, secret = AdmissionWire.RandomHex(32);
        private readonly Deployment config; private readonly Web web; private readonly IAccountSession account; private readonly PackManifest pack; private readonly Action verify; private readonly AppLog log;
        public readonly string Path; private readonly Task running;
        public GameAdmissionBridge(AppStore store, Deployment config, Web web, IAccountSession account, GameAccount launched, PackManifest pack, Action verify, AppLog log) {
            this.config = config; this.web = web; this.account = account; this.pack = pack; this.verify = verify; this.log = log; uuid = AdmissionWire.Uuid(launched.Id); log.Secret(secret);
            Path = SafePath.Inside(store.Root, "admission/" + Guid.NewGuid().ToString("N") + ".json");
            // On any failure the catch stops the listener and deletes the file before rethrowing,
            // so no half-published endpoint is left behind.
            try {
                listener.Start(); Atomic.Write(Path, Json.Write(new { url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/ticket", secret }));
                // Passing true, false drops inherited rules, so only the two explicit allow rules
                // below apply.
                var acl = new System.Security.AccessControl.FileSecurity(); acl.SetAccessRuleProtection(true, false);
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                System.IO.File.SetAccessControl(Path, acl); running = Task.Run(Run);
            } catch { listener.Stop(); if (File.Exists(Path)) File.Delete(Path); throw; }
        }
        /// <summary>
        /// Accept throws once Dispose stops the listener; the stop flag turns that into a normal
        /// exit, and any other failure is rethrown.
        /// </summary>
        private async Task Run() { while (!stop.IsCancellationRequested) { TcpClient client; try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch { if (stop.IsCancellationRequested) break; throw; } if (!await requests.WaitAsync(0).ConfigureAwait(false)) client.Close(); else Handle(client); } }
        /// <summary>
        /// Cancelling limit, by the 25-second timeout or by stop, closes the client and aborts any
        /// pending read or write.
        /// </summary>
        private async void Handle(TcpClient client) { using (client) using (var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) using (limit.Token.Register(() => { try { client.Close(); } catch { } })) { object payload = null; int status = 503;
            try {
                limit.CancelAfter(TimeSpan.FromSeconds(25)); var stream = client.GetStream(); var buffer = new byte[16384]; int used = 0;
                // Reads until the blank line that ends the headers, or until 16384 bytes are
                // buffered; if the peer closes first, it returns with no reply, and the finally
                // still frees the slot.
                while (used < buffer.Length) { int read = await stream.ReadAsync(buffer, used, buffer.Length - used, limit.Token).ConfigureAwait(false); if (read == 0) return; used += read; if (Encoding.ASCII.GetString(buffer, 0, used).Contains("\r\n\r\n")) break; }
                string head = Encoding.ASCII.GetString(buffer, 0, used); var headers = AdmissionWire.Headers(head); int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                if (!head.StartsWith("POST /ticket HTTP/1.1\r\n", StringComparison.Ordinal) || headers.ContainsKey("Origin") || !headers.TryGetValue("Host", out string host) || host != "127.0.0.1:" + port || !headers.TryGetValue("Authorization", out string auth) || !Authentication.FixedEquals(auth, "Bearer " + secret)) await Reply(stream, 403, new { error = "Yerel giriş köprüsüne erişim reddedildi." }, limit.Token);
                    else {
                    // Bytes already buffered past the headers are passed on, and the body is
                    // limited to 4096. Missing fields become empty strings.
                    string raw = await AdmissionWire.Body(stream, buffer, used, 4096, limit.Token).ConfigureAwait(false); var r = Json.Object(raw); string nonce = Json.Str(r,"nonce",""), rk = Json.Str(r,"releaseHash","");
                    // The releaseHash must equal the hash of the pack payload's UTF-8 bytes, and
                    // serverId must match; otherwise the reply is a 409.
                    AdmissionWire.Hash(nonce); AdmissionWire.Hash(rk); if (rk != Atomic.HashBytes(Encoding.UTF8.GetBytes(pack.Payload)) || Json.Str(r,"serverId","") != config.ServerId) throw new AdmissionFailure(409, "Sunucunun beklediği paket ile açık oyunun paketi farklı. Paket/sunucu güncellemesi tamamlanmalı.");
                    // The currently signed-in account must map to the same uuid as the account the
                    // game was launched with.
                    verify(); var current = await account.EnsureAsync(limit.Token).ConfigureAwait(false); if (AdmissionWire.Uuid(current.Id) != uuid) throw new AdmissionFailure(403, "Açık oyun ile launcher hesabı farklı. Oyunu yeniden başlat.");
                    var ticket = await AdmissionClient.Ticket(web, config, current, rk, nonce, limit.Token).ConfigureAwait(false); await Reply(stream, 200, ticket, limit.Token).ConfigureAwait(false); }
            } catch (Exception e) { var fail = e as AdmissionFailure; status = fail == null ? 503 : fail.Status; payload = new { error = e is UserError ? e.Message : "Launcher giriş doğrulaması tamamlanamadı." }; } finally { requests.Release(); } if (payload != null) try { await Reply(client.GetStream(), status, payload, limit.Token).ConfigureAwait(false); } catch { } } }
        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters. Connection: close matches the one
        /// request served per connection.
        /// </summary>
        private static async Task Reply(Stream stream, int status, object payload, CancellationToken token) { var body = Encoding.UTF8.GetBytes(Json.Write(payload)); var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Result\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n"); await stream.WriteAsync(head, 0, head.Length, token).ConfigureAwait(false); await stream.WriteAsync(body, 0, body.Length, token).ConfigureAwait(false); }
        /// <summary>
        /// SafePath.Check runs before the delete; any error during cleanup is ignored.
        /// </summary>
        public void Dispose() { stop.Cancel(); listener.Stop(); try { SafePath.Check(Path); if (File.Exists(Path)) File.Delete(Path); } catch { } }
    }
    /// <summary>
    /// Handle uses Status as the HTTP code and sends Message to the game. Other UserErrors get 503
    /// with their message, and any other exception gets a generic one.
    /// </summary>
    public sealed class AdmissionFailure : UserError { public readonly int Status; public AdmissionFailure(int status, string message) : base(message) { Status = status; } }
}
