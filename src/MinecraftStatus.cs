/*
 * Probes a game server's status over TCP and returns the result in a GameServerStatus. QueryAsync
 * parses the theme's server address and connects under a timeout. It then writes a length-prefixed
 * handshake packet and a status request, reads one length-prefixed reply and takes the player
 * counts from its JSON. VarInt, ReadVarInt and Read provide the 7-bit variable-length integers and
 * exact-length reads that this framing uses. A refused connection sets State to "offline" and a
 * full parse sets "online"; timeouts, bad frames and out-of-range counts leave State unset and
 * still return a timestamped result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex
{
    public static class MinecraftStatus
    {
        /// <summary>
        /// The second argument makes invalid bytes throw DecoderFallbackException, an
        /// ArgumentException, so a reply with bad UTF-8 ends in the ArgumentException catch of
        /// QueryAsync.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        static void Observe(Task task)
        {
            // Reading Exception marks the fault of an abandoned connect attempt as observed. The
            // continuation runs only when the task faults.
            task.ContinueWith(t => { var e = t.Exception; }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        public static byte[] VarInt(int value)
        {
            // Negative values are rejected because the arithmetic right shift of a negative int
            // never reaches zero, so the loop would not end.
            if (value < 0) throw new UserError("Negatif paket boyutu.");
            var buffer = new List<byte>();
            do
            {
                // Each byte carries seven low bits, with the high bit set when more bytes follow.
                // For example, 300 gives 0xAC (44 with the flag) and then 0x02, and 0 gives the
                // single byte 0.
                byte current = (byte)(value & 0x7f);
                value >>= 7;
                if (value != 0) current |= 0x80;
                buffer.Add(current);
            }
            while (value != 0);
            return buffer.ToArray();
        }

        static async Task<byte[]> Read(Stream input, int length, CancellationToken token)
        {
            var buffer = new byte[length];
            int offset = 0;
            // ReadAsync may return fewer bytes than asked for, so the loop keeps reading. End of
            // stream before length bytes throws IOException.
            while (offset < length)
            {
                int count = await input.ReadAsync(buffer, offset, length - offset, token).ConfigureAwait(false);
                if (count == 0) throw new IOException("Eksik durum paketi.");
                offset += count;
            }
            return buffer;
        }

        static async Task<int> ReadVarInt(Stream input, CancellationToken token)
        {
            int result = 0;
            // Five bytes hold at most 35 bits. The fifth byte may use only its low four bits,
            // which fill bits 28 to 31, and a set continuation bit there is also rejected by the
            // mask.
            for (int index = 0; index < 5; index++)
            {
                byte value = (await Read(input, 1, token).ConfigureAwait(false))[0];
                if (index == 4 && (value & 0xf8) != 0) throw new UserError("Durum paketi boyutu geçersiz.");
                result |= (value & 0x7f) << (7 * index);
                if ((value & 0x80) == 0) return result;
            }
            throw new UserError("Durum paketi boyutu geçersiz.");
        }

        public static async Task<GameServerStatus> QueryAsync(ReleaseTheme theme, CancellationToken token, int timeoutMs = 2500)
        {
            theme.Validate();
            var status = new GameServerStatus { Name = theme.Title };
            var endpoint = new Uri("tcp://" + theme.GameServer);
            // A Uri with the tcp scheme and no explicit port reports -1, so 25565 is used instead.
            int port = endpoint.Port < 0 ? 25565 : endpoint.Port;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                using (var client = new TcpClient())
                {
                    // When the timeout or the caller's token cancels the linked token, the
                    // registration closes the client. Pending socket calls then fail with
                    // ObjectDisposedException or IOException, which are caught below.
                    linked.CancelAfter(timeoutMs);
                    using (linked.Token.Register(client.Close))
                    {
                        try
                        {
                            var watch = Stopwatch.StartNew();
                            var connect = client.ConnectAsync(endpoint.DnsSafeHost, port);
                            // Races the connect against the timeout. If the delay wins, the
                            // abandoned connect is observed before the cancellation is raised.
                            var finished = await Task.WhenAny(connect, Task.Delay(timeoutMs, linked.Token)).ConfigureAwait(false);
                            if (finished != connect) { Observe(connect); throw new OperationCanceledException(linked.Token); }
                            await connect.ConfigureAwait(false);
                            using (var stream = client.GetStream())
                            {
                                var host = Utf8.GetBytes(endpoint.DnsSafeHost);
                                using (var handshake = new MemoryStream())
                                {
                                    // Handshake body: packet id 0, the protocol number, the host
                                    // as a length-prefixed string, the port high byte first, then
                                    // next-state 1.
                                    handshake.WriteByte(0);
                                    var protocol = VarInt(767);
                                    handshake.Write(protocol, 0, protocol.Length);
                                    var hostLength = VarInt(host.Length);
                                    handshake.Write(hostLength, 0, hostLength.Length);
                                    handshake.Write(host, 0, host.Length);
                                    handshake.WriteByte((byte)(port >> 8));
                                    handshake.WriteByte((byte)port);
                                    handshake.WriteByte(1);
                                    var packet = handshake.ToArray();
                                    var framed = VarInt(packet.Length);
                                    await stream.WriteAsync(framed, 0, framed.Length, linked.Token).ConfigureAwait(false);
                                    await stream.WriteAsync(packet, 0, packet.Length, linked.Token).ConfigureAwait(false);
                                }
                                // Status request: frame length 1 followed by packet id 0.
                                await stream.WriteAsync(new byte[] { 1, 0 }, 0, 2, linked.Token).ConfigureAwait(false);
                                int length = await ReadVarInt(stream, linked.Token).ConfigureAwait(false);
                                // The size is checked before the buffer is allocated, so a huge or
                                // negative length never reaches Read.
                                if (length < 3 || length > 262144) throw new UserError("Durum yanıtı çok büyük.");
                                var body = await Read(stream, length, linked.Token).ConfigureAwait(false);
                                using (var input = new MemoryStream(body))
                                {
                                    int packetId = await ReadVarInt(input, linked.Token).ConfigureAwait(false);
                                    if (packetId != 0) throw new UserError("Yanlış durum paketi.");
                                    int jsonLength = await ReadVarInt(input, linked.Token).ConfigureAwait(false);
                                    // The JSON length must use up exactly the rest of the body,
                                    // which rejects both trailing and missing bytes.
                                    if (jsonLength < 2 || jsonLength != input.Length - input.Position) throw new UserError("Durum JSON boyutu geçersiz.");
                                    var text = Utf8.GetString(await Read(input, jsonLength, linked.Token).ConfigureAwait(false));
                                    var root = Json.Object(text);
                                    var players = Json.Map(root, "players");
                                    long online = Json.Num(players, "online", -1), max = Json.Num(players, "max", -1);
                                    // These bounds make the int casts below exact.
                                    if (online < 0 || max < 0 || online > 1000000 || max > 1000000) throw new UserError("Oyuncu sayısı geçersiz.");
                                    status.Online = (int)online;
                                    status.Maximum = (int)max;
                                    // Latency covers everything from the connect through JSON
                                    // parsing.
                                    status.LatencyMs = watch.ElapsedMilliseconds;
                                    status.State = "online";
                                }
                            }
                        }
                        catch (SocketException error)
                        {
                            // Only a refused connection counts as offline. Other socket errors
                            // leave State unset.
                            if (error.SocketErrorCode == SocketError.ConnectionRefused) status.State = "offline";
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation from the timeout is swallowed, while the caller's
                            // cancellation is rethrown.
                            if (token.IsCancellationRequested) throw;
                        }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                        catch (UserError) { }
                        catch (ArgumentException) { }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            // Also reports a caller cancellation that arrived after an error was already
            // swallowed.
            token.ThrowIfCancellationRequested();
            status.ObservedUtc = DateTime.UtcNow;
            return status;
        }
    }
}
