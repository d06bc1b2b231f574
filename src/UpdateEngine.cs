/*
 * Installs the pack into the game folder without ever leaving it half-updated. Plan compares the
 * pack with the files on disk. StageAsync downloads what differs into a staging area under the
 * folder's .obdedex meta folder, so the live files stay untouched while the game may run. Apply
 * then writes a journal, keeps a copy of every file it replaces or removes, moves the staged files
 * into place and records the new installed state. Recover finishes an interrupted Apply by putting
 * the old files back, and Rollback returns to the previous pack from the last journal's copies.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace ObdeDex {
public sealed class UpdateEngine {
 public readonly InstanceGuard Guard;
 readonly Web web; readonly IFileSource sources; readonly AppLog log;
 public UpdateEngine(string gameDirectory, Web web, IFileSource sources, AppLog log) { Guard = new InstanceGuard(gameDirectory); this.web = web; this.sources = sources; this.log = log; }
 string Meta(string relative) { return SafePath.Inside(Guard.Meta, relative); }
 string StatePath { get { return Meta("installed.json"); } }
 string JournalPath { get { return Meta("journal.json"); } }
 string PendingPath { get { return Meta("pending.json"); } }
 string Staged(string sha256) { return Meta("staging/" + sha256); }
 string ThemeCache(PackFile file) { return Meta("theme/" + file.Sha256 + ".png"); }
 /// <summary>
 /// Null when nothing is installed; a damaged record throws.
 /// </summary>
 public PackManifest CurrentManifest() { return File.Exists(StatePath) ? PackManifest.Parse(Json.Read<InstalledState>(File.ReadAllText(StatePath)).Payload) : null; }
 public UpdatePlan Plan(PackManifest pack) {
  var plan = new UpdatePlan();
  foreach (PackFile file in pack.Files.Where(f => f.Side != "server")) {
   string path = SafePath.Managed(Guard.Root, file.Path);
   // A folder where the file goes, or a file where one of its folders goes, is a conflict.
   bool blocked = Directory.Exists(path);
   for (string parent = Path.GetDirectoryName(path); !blocked && parent.Length > Guard.Root.Length; parent = Path.GetDirectoryName(parent)) blocked = File.Exists(parent);
   if (blocked) plan.Conflicts.Add(file.Path);
   else if (!File.Exists(path)) plan.Downloads.Add(file);
   else if (Atomic.Hash(path, "SHA256") == file.Sha256) continue;
   // A changed seed file holds the player's own settings.
   else if (file.Policy == "seed") plan.PreservedSettings++;
   else plan.Downloads.Add(file);
  }
  PackManifest installed = CurrentManifest();
  if (installed != null) foreach (PackFile old in installed.Files.Where(f => f.Side != "server" && !pack.Files.Any(n => n.Side != "server" && string.Equals(n.Path, f.Path, StringComparison.OrdinalIgnoreCase))))
   if (File.Exists(SafePath.Managed(Guard.Root, old.Path))) plan.Removals.Add(old);
  return plan;
 }
 /// <summary>
 /// Caches the pack's banner and logo, where it lists them, so they show while files download.
 /// </summary>
 public async Task PrepareTheme(PackManifest pack, CancellationToken token) {
  foreach (string name in new[] { "banner.png", "logo.png" }) {
   PackFile file = pack.Files.FirstOrDefault(f => f.Path == ReleaseTheme.Folder + name); if (file == null) continue;
   await web.DownloadAsync(await sources.ResolveAsync(file, token).ConfigureAwait(false), ThemeCache(file), file.Size, "SHA256", file.Sha256, null, token).ConfigureAwait(false);
  }
 }
 public string CachedTheme(PackManifest pack, string name) { PackFile file = pack.Files.FirstOrDefault(f => f.Path == ReleaseTheme.Folder + name); return file != null && File.Exists(ThemeCache(file)) ? ThemeCache(file) : null; }
 public async Task StageAsync(PackManifest pack, Action<string, double> progress, CancellationToken token) {
  UpdatePlan plan = Plan(pack);
  if (plan.Conflicts.Count > 0) throw new UserError("Paket dosyasının yerinde bir klasör veya dosya var: " + plan.Conflicts[0]);
  for (int i = 0; i < plan.Downloads.Count; i++) {
   PackFile file = plan.Downloads[i];
   await web.DownloadAsync(await sources.ResolveAsync(file, token).ConfigureAwait(false), Staged(file.Sha256), file.Size, "SHA256", file.Sha256, null, token).ConfigureAwait(false);
   progress("Paket dosyaları indiriliyor · " + (i + 1) + " / " + plan.Downloads.Count, (i + 1.0) / plan.Downloads.Count);
  }
  Atomic.Write(PendingPath, pack.Payload);
  log.Write("Paket " + pack.Version + " hazırlandı · " + plan.Downloads.Count + " dosya indirildi.");
 }
 public bool HasPending { get { return File.Exists(PendingPath); } }
 public PackManifest Pending() { return PackManifest.Parse(File.ReadAllText(PendingPath)); }
 UpdateJournal Journal() { return File.Exists(JournalPath) ? Json.Read<UpdateJournal>(File.ReadAllText(JournalPath)) : null; }
 void Save(UpdateJournal journal, string phase) { journal.Phase = phase; Atomic.Write(JournalPath, Json.Write(journal)); }
 string Backup(UpdateJournal journal, UpdateOperation operation) { return Meta("backup/" + journal.Id + "/" + operation.Path); }
 /// <summary>
 /// False, with nothing changed and the update still pending, while the game runs or another
 /// process holds the folder.
 /// </summary>
 public bool Apply(PackManifest pack) {
  if (Guard.GameRunning()) return false;
  using (FileStream lease = Guard.Acquire()) {
   if (lease == null) return false;
   UpdatePlan plan = Plan(pack);
   if (plan.Conflicts.Count > 0) throw new UserError("Paket dosyasının yerinde bir klasör veya dosya var: " + plan.Conflicts[0]);
   foreach (PackFile file in plan.Downloads) if (!File.Exists(Staged(file.Sha256)) || Atomic.Hash(Staged(file.Sha256), "SHA256") != file.Sha256) throw new UserError("Hazırlanan güncelleme eksik. Güncellemeleri yeniden kontrol et.");
   string previous = File.Exists(StatePath) ? File.ReadAllText(StatePath) : null;
   // The release already installed only has its damaged files put right; the last update's journal and copies stay the rollback point.
   bool same = previous != null && Json.Read<InstalledState>(previous).Payload == pack.Payload;
   var journal = new UpdateJournal { Id = Guid.NewGuid().ToString("N"), PreviousState = previous, Operations = new List<UpdateOperation>() };
   foreach (PackFile file in plan.Downloads) { string target = SafePath.Managed(Guard.Root, file.Path); bool existed = File.Exists(target); journal.Operations.Add(new UpdateOperation { Path = file.Path, Existed = existed, OldHash = existed ? Atomic.Hash(target, "SHA256") : null, NewHash = file.Sha256 }); }
   foreach (PackFile file in plan.Removals) journal.Operations.Add(new UpdateOperation { Path = file.Path, Existed = true, OldHash = Atomic.Hash(SafePath.Managed(Guard.Root, file.Path), "SHA256") });
   if (!same) {
    // Only the newest journal's copies are kept; they are what Rollback returns to.
    if (Directory.Exists(Meta("backup"))) Directory.Delete(Meta("backup"), true);
    Save(journal, "prepared");
    foreach (UpdateOperation operation in journal.Operations.Where(o => o.Existed)) { string copy = Backup(journal, operation); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(SafePath.Managed(Guard.Root, operation.Path), copy, true); }
   }
   foreach (UpdateOperation operation in journal.Operations) {
    string target = SafePath.Managed(Guard.Root, operation.Path);
    if (operation.NewHash == null) { File.Delete(target); continue; }
    Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(Staged(operation.NewHash), target, true);
   }
   if (!same) { Atomic.Write(StatePath, Json.Write(new InstalledState { Payload = pack.Payload, TransactionId = journal.Id })); Save(journal, "committed"); }
   if (File.Exists(PendingPath)) File.Delete(PendingPath);
   if (Directory.Exists(Meta("staging"))) Directory.Delete(Meta("staging"), true);
   log.Write("Paket " + pack.Version + " uygulandı · " + journal.Operations.Count + " dosya değişti.");
   return true;
  }
 }
 /// <summary>
 /// Puts back each file of the journal from its copy, removes the ones that did not exist before,
 /// and restores the installed state the journal started from.
 /// </summary>
 void Restore(UpdateJournal journal) {
  foreach (UpdateOperation operation in journal.Operations) {
   string target = SafePath.Managed(Guard.Root, operation.Path), copy = Backup(journal, operation);
   if (!operation.Existed) { if (File.Exists(target)) File.Delete(target); }
   else if (File.Exists(copy)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(copy, target, true); }
  }
  if (journal.PreviousState == null) { if (File.Exists(StatePath)) File.Delete(StatePath); } else Atomic.Write(StatePath, journal.PreviousState);
 }
 public bool Recover() {
  if (Guard.GameRunning()) return false;
  UpdateJournal journal = Journal();
  if (journal == null || journal.Phase != "prepared") return true;
  using (FileStream lease = Guard.Acquire()) {
   if (lease == null) return false;
   Restore(journal); Save(journal, "recovered");
   log.Write("Yarım kalan güncelleme geri alındı; önceki paket dosyaları korundu.");
   return true;
  }
 }
 public bool Rollback() {
  if (Guard.GameRunning()) return false;
  UpdateJournal journal = Journal();
  if (journal == null || journal.Phase != "committed" || journal.PreviousState == null) throw new UserError("Dönülecek önceki paket yok.");
  using (FileStream lease = Guard.Acquire()) {
   if (lease == null) return false;
   Restore(journal); Save(journal, "rolled-back");
   log.Write("Önceki pakete dönüldü.");
   return true;
  }
 }
}
}
