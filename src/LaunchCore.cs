/*
 * Guards a game launch in two ways: a monitor that runs one status probe at a time and reuses the
 * last result for the same server address and title for 15 seconds, and a mod check that rejects
 * any .jar under mods that the pack manifest does not list for a non-server side. Acquire runs
 * that check first, then opens every listed mod jar read-only and keeps it open until the returned
 * lease is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex;

public sealed class MinecraftStatusMonitor
{
    private readonly Func<ReleaseTheme> target;
    private readonly Func<ReleaseTheme, CancellationToken, Task<GameServerStatus>> probe;
    private readonly SemaphoreSlim gate = new(1, 1);
    private GameServerStatus? cached;
    private string? address;
    private string? name;
    public MinecraftStatusMonitor(Func<ReleaseTheme> target, Func<ReleaseTheme, CancellationToken, Task<GameServerStatus>>? probe = null)
    { this.target = target; this.probe = probe ?? ((theme, token) => MinecraftStatus.QueryAsync(theme, token, timeoutMs: 2500)); }
    public async Task<GameServerStatus?> GetAsync(CancellationToken token)
    {
        // Only one caller probes at a time, so a caller waiting behind a probe usually finds the
        // fresh result cached instead of probing again.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var theme = target();
            // A hit needs the same address and title as the last probe and an age under 15
            // seconds: a result observed 10 s ago is returned, but one from 16 s ago or from
            // another server is probed again.
            if (cached is not null && address == theme.GameServer && name == theme.Title &&
                DateTime.UtcNow - cached.ObservedUtc < TimeSpan.FromSeconds(15)) return cached;
            // If the probe throws, the old cache and key stay as they were and finally still
            // releases the gate.
            cached = await probe(theme, token).ConfigureAwait(false);
            address = theme.GameServer; name = theme.Title;
            return cached;
        }
        finally { gate.Release(); }
    }
}

public static class ModIntegrity
{
    public static List<string> ExtraMods(string root, PackManifest pack)
    {
        var expected = new HashSet<string>(pack.Files.Where(f => f.Side != "server" && f.Path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)).Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var modRoot = SafePath.Inside(root, "mods");
        var result = new List<string>();
        if (!Directory.Exists(modRoot)) return result;
        var pending = new Stack<string>();
        pending.Push(modRoot);
        var scanned = 0;
        while (pending.Count > 0)
        {
            var directory = pending.Pop(); SafePath.Check(directory);
            foreach (var path in Directory.GetFileSystemEntries(directory))
            {
                // Every entry counts, directories included, across the whole tree, so entry 20,001
                // throws.
                if (++scanned > 20_000) throw new UserError("Mod klasörü güvenli tarama sınırını aşıyor.");
                SafePath.Check(path);
                if (Directory.Exists(path)) pending.Push(path);
                else if (path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                {
                    // The root prefix and its separator are cut off and slashes are turned to
                    // match the manifest form, e.g. C:\Game\mods\a\x.jar under root C:\Game
                    // becomes mods/a/x.jar.
                    var rel = path.Substring(Path.GetFullPath(root).TrimEnd('\\').Length + 1).Replace('\\', '/');
                    if (!expected.Contains(rel)) result.Add(rel);
                }
            }
        }
        return result;
    }

    /// <summary>Holds shared-read mods until the returned lease is disposed.</summary>
    public static IDisposable Acquire(string root, PackManifest pack)
    {
        var extra = ExtraMods(root, pack);
        if (extra.Count > 0) throw new UserError("Paketin izinli listesinde olmayan mod var: " +
            string.Join(", ", extra.Take(6)) + ". Dosyalar silinmedi; onları mods klasörünün dışına taşı.");
        var lease = new ReadLease();
        try
        {
            // FileShare.Read lets other readers in but refuses writers while the lease lives; a
            // missing jar throws, and the catch closes the streams already opened.
            foreach (var file in pack.Files.Where(f => f.Side != "server" &&
                f.Path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) &&
                f.Path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
                lease.Files.Add(new(SafePath.Managed(root, file.Path), FileMode.Open, FileAccess.Read, FileShare.Read));
            return lease;
        }
        catch { lease.Dispose(); throw; }
    }
    private sealed class ReadLease : IDisposable
    {
        public readonly List<FileStream> Files = new();
        /// <summary>
        /// Clearing the list makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { foreach (var file in Files) file.Dispose(); Files.Clear(); }
    }
}

public sealed class HttpFailure : UserError
{
    public readonly int StatusCode;
    public readonly string ErrorCode;
    public HttpFailure(int statusCode, string errorCode) : base("Bağlantı tamamlanamadı (HTTP " + statusCode + ").") { StatusCode = statusCode; ErrorCode = errorCode; }
}
