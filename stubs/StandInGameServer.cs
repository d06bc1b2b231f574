/*
 * Stand-in for the game server (tests only): a loopback TCP listener that answers the status
 * handshake MinecraftStatus.QueryAsync sends (a framed handshake, then a status request) with one
 * framed status reply carrying its current player counts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObdeDex {
public sealed class StandInGameServer : IDisposable {
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public int Online = 3, Maximum = 40;
    public StandInGameServer() { listener.Start(); Task.Run(Serve); }
    public string Address { get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }
    static int VarInt(Stream input) { int result = 0; for (int shift = 0; ; shift += 7) { int b = input.ReadByte(); if (b < 0) throw new EndOfStreamException(); result |= (b & 0x7f) << shift; if ((b & 0x80) == 0) return result; } }
    static byte[] Frame(Stream input) { var body = new byte[VarInt(input)]; for (int read = 0; read < body.Length;) { int n = input.Read(body, read, body.Length - read); if (n <= 0) throw new EndOfStreamException(); read += n; } return body; }
    async Task Serve() {
        while (true) {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch (Exception) { return; }
            using (client) using (var stream = client.GetStream()) {
                try {
                    // The handshake must end in next-state 1 (status), then comes the bare status request.
                    byte[] handshake = Frame(stream), request = Frame(stream);
                    if (handshake[0] != 0 || handshake[handshake.Length - 1] != 1 || request.Length != 1 || request[0] != 0) continue;
                    byte[] json = Encoding.UTF8.GetBytes(Json.Write(new { version = new { name = "1.21.1", protocol = 767 }, players = new { online = Online, max = Maximum }, description = new { text = "OBDEDEX" } }));
                    var packet = new MemoryStream(); packet.WriteByte(0); packet.Write(MinecraftStatus.VarInt(json.Length), 0, MinecraftStatus.VarInt(json.Length).Length); packet.Write(json, 0, json.Length);
                    byte[] length = MinecraftStatus.VarInt((int)packet.Length);
                    stream.Write(length, 0, length.Length); stream.Write(packet.ToArray(), 0, (int)packet.Length);
                } catch (IOException) { }
            }
        }
    }
    public void Dispose() { listener.Stop(); }
}
}
