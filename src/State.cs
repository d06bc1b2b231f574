/*
 * Keeps two launches from using one game folder at the same time. It combines an exclusive lock
 * file with a lease file that records whether the game is starting, running or stopped. Acquire
 * reads the lease before and after taking the lock, and the Mark methods rewrite the lease as the
 * game's state changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ObdeDex
{
    public sealed class GameLease { public string State { get; set; } public int Pid { get; set; } public long StartTicks { get; set; } }
    public sealed class InstanceGuard
    {
        public readonly string Root, Meta;
        public InstanceGuard(string root)
        {
            Root = Path.GetFullPath(root); SafePath.Check(Root); Meta = Path.Combine(Root, ".obdedex"); SafePath.Check(Meta); Directory.CreateDirectory(Meta);
        }
        public string LeasePath { get { return Path.Combine(Meta, "game.json"); } }
        public bool GameRunning()
        {
            SafePath.Check(LeasePath); if (!File.Exists(LeasePath)) return false;
            try
            {
                var lease = Json.Read<GameLease>(File.ReadAllText(LeasePath));
                // Missing, starting or unknown lease states count as running, so only "stopped" or
                // a dead process frees the instance.
                if (lease == null || lease.State == "starting") return true; if (lease.State == "stopped") return false;
                if (lease.State != "running") return true;
                // Comparing the recorded start time keeps a new process that reuses the pid from
                // counting as the game.
                using (Process p = Process.GetProcessById(lease.Pid)) return !p.HasExited && p.StartTime.ToUniversalTime().Ticks == lease.StartTicks;
            }
            catch (ArgumentException) { return false; } catch { return true; }
        }
        public FileStream Acquire()
        {
            if (GameRunning()) return null;
            string path = Path.Combine(Meta, "instance.lock"); SafePath.Check(path);
            FileStream stream;
            // FileShare.None makes the lock exclusive, so another holder causes an IOException and
            // a null result. The caller owns the stream and keeps the lock until disposing it.
            try { stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
            // Checked again because a game may have been marked starting between the first check
            // and the lock.
            if (GameRunning()) { stream.Dispose(); return null; }
            return stream;
        }
        public void MarkStarting() { Atomic.Write(LeasePath, Json.Write(new GameLease { State = "starting" })); }
        /// <summary>
        /// Stores UTC start ticks in the same form that GameRunning compares.
        /// </summary>
        public void MarkRunning(Process process) { Atomic.Write(LeasePath, Json.Write(new GameLease { State = "running", Pid = process.Id, StartTicks = process.StartTime.ToUniversalTime().Ticks })); }
        public void MarkStopped() { Atomic.Write(LeasePath, Json.Write(new GameLease { State = "stopped" })); }
    }

    public sealed class InstalledState { public string Payload { get; set; } public string TransactionId { get; set; } }
    public sealed class UpdateOperation { public string Path { get; set; } public bool Existed { get; set; } public string OldHash { get; set; } public string NewHash { get; set; } }
    public sealed class UpdateJournal
    {
        public string Id { get; set; } public string Phase { get; set; } public string PreviousState { get; set; } public List<UpdateOperation> Operations { get; set; }
    }

    public sealed class UpdatePlan
    {
        public readonly List<PackFile> Downloads = new List<PackFile>(); public readonly List<PackFile> Removals = new List<PackFile>(); public readonly List<string> Conflicts = new List<string>();
        public int PreservedSettings;
    }
}
