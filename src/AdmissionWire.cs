/*
 * Checks and parses a raw HTTP sign-in request and makes random tokens. Body locates the header
 * block, parses it with Headers, checks the declared length and reads the rest from the stream;
 * each rejection throws AdmissionFailure with 400.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObdeDex {
    public static class AdmissionWire {
        public static string RandomHex(int bytes = 32) {
            var value = new byte[bytes];
            using (var secure = RandomNumberGenerator.Create()) { secure.GetBytes(value); }
            return Atomic.Hex(value);
        }
        /// <summary>
        /// Converts to UTC first; the cast truncates, so 1970-01-02 00:00:00.9 UTC gives 86400.
        /// </summary>
        public static long Seconds(DateTime date) { return (long)(date.ToUniversalTime() - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }
        public static string Uuid(string value) {
            // Null becomes empty and fails; dashes are dropped and letters lowered before the
            // 32-digit check.
            var id = (value ?? "").Replace("-", "").ToLowerInvariant();
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new AdmissionFailure(400, "Oyuncu kimliği geçersiz.");
            return id;
        }
        /// <summary>
        /// No lowercasing here, so uppercase hex digits fail.
        /// </summary>
        public static void Hash(string value) { if (!Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$")) throw new AdmissionFailure(400, "Giriş doğrulama özeti geçersiz."); }
        public static Dictionary<string,string> Headers(string request) {
            var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Skip(1) drops the request line; an empty row ends the headers.
            foreach (var row in request.Split(new[]{"\r\n"}, StringSplitOptions.None).Skip(1)) {
                if (row.Length == 0) break;
                var colon = row.IndexOf(':'); if (colon <= 0) throw new AdmissionFailure(400, "HTTP başlığı geçersiz.");
                // Splits at the first colon, so "Host: a:80" gives value a:80; a repeated name in
                // any letter case is rejected.
                var name = row.Substring(0, colon).Trim(); if (result.ContainsKey(name)) throw new AdmissionFailure(400, "Yinelenen HTTP başlığı."); result[name] = row.Substring(colon + 1).Trim();
            }
            return result;
        }
        public static async Task<string> Body(Stream stream, byte[] buffer, int read, int maximum, CancellationToken token) {
            int end = -1; for (int i=0;i+3<read;i++) if (buffer[i]==13 && buffer[i+1]==10 && buffer[i+2]==13 && buffer[i+3]==10) { end=i+4; break; }
            if (end < 0) throw new AdmissionFailure(400, "HTTP başlığı tamamlanmadı.");
            var headers = Headers(Encoding.ASCII.GetString(buffer, 0, end));
            // Chunked bodies, a missing or out-of-range Content-Length, or more buffered body
            // bytes than declared are all rejected.
            int count; string value; if (headers.ContainsKey("Transfer-Encoding") || !headers.TryGetValue("Content-Length", out value) || !int.TryParse(value,out count) || count < 1 || count > maximum || read-end > count) throw new AdmissionFailure(400, "Giriş isteğinin boyutu geçersiz.");
            var body = new byte[count]; int filled = read-end; Buffer.BlockCopy(buffer, end, body, 0, filled);
            // A zero read means the stream ended early.
            while (filled < count) { int part = await stream.ReadAsync(body, filled, count-filled, token).ConfigureAwait(false); if (part<=0) throw new AdmissionFailure(400, "Giriş isteği eksik."); filled+=part; }
            // Throws on invalid UTF-8 rather than substituting.
            return new UTF8Encoding(false, true).GetString(body);
        }
    }
}
