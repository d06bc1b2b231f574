/*
 * Keeps staff news items in one JSON store under the data folder's content directory. Each item
 * holds a working draft, an optional published copy and an audit trail. Every change follows the
 * same order: take the exclusive lock file, load the whole store, change one document, add an
 * audit entry and write the store back. The lock is released when the using block ends. Reads go
 * through Load without taking the lock. Public builds the player feed from published copies whose
 * time window contains the given moment.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Linq;
namespace ObdeDex {
/// <summary>
/// PublishAtUtc and ExpiresAtUtc hold round-trip ("o") UTC strings. Revision counts draft saves
/// starting at 1, and a published copy keeps the revision it was taken from.
/// </summary>
public sealed class NewsRevision { public string Title { get; set; } public string Body { get; set; } public string Type { get; set; } public string PublishAtUtc { get; set; } public string ExpiresAtUtc { get; set; } public int Revision { get; set; } }
public sealed class NewsAudit { public string Action { get; set; } public string AtUtc { get; set; } public int Revision { get; set; } }
/// <summary>
/// Draft is set on every saved document. Published stays null until publishing and goes back to
/// null on withdrawal.
/// </summary>
public sealed class NewsDocument { public string Id { get; set; } public NewsRevision Draft { get; set; } public NewsRevision Published { get; set; } public List<NewsAudit> History { get; set; }
 public NewsDocument() { History = new List<NewsAudit>(); } }
public sealed class NewsDatabase { public int SchemaVersion { get; set; } public List<NewsDocument> Items { get; set; } public NewsDatabase() { SchemaVersion = 1; Items = new List<NewsDocument>(); } }
public sealed class NewsRepository {
 public readonly string Root, StorePath;
 /// <summary>
 /// The store and the lock file both live in Root, which is created here so later writes have a
 /// folder.
 /// </summary>
 public NewsRepository(string dataRoot) { Root = Path.Combine(Path.GetFullPath(dataRoot), "content"); SafePath.Check(Root); Directory.CreateDirectory(Root); StorePath = Path.Combine(Root, "news-store.json"); }
 /// <summary>
 /// A missing file means an empty store. A file that fails to parse, has a schema other than 1 or
 /// lacks Items becomes a UserError, so the save methods stop before Save could replace it.
 /// </summary>
 NewsDatabase Load() { SafePath.Check(StorePath); if (!File.Exists(StorePath)) return new NewsDatabase(); try { NewsDatabase d = Json.Read<NewsDatabase>(File.ReadAllText(StorePath, Encoding.UTF8)); if (d == null || d.SchemaVersion != 1 || d.Items == null) throw new Exception(); return d; } catch { throw new UserError("Haber kaydı okunamıyor. Mevcut dosya korunuyor; üzerine yazılmadı."); } }
 /// <summary>
 /// FileShare.None makes a second opener fail with IOException while the returned stream is open,
 /// and that is how concurrent edits from another process are refused. Callers must dispose the
 /// stream to release it.
 /// </summary>
 FileStream Lock() { string p = Path.Combine(Root, "news.lock"); SafePath.Check(p); try { return new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { throw new UserError("Başka bir yönetim işlemi sürüyor. Biraz sonra yeniden dene."); } }
 /// <summary>
 /// Strings without an offset are read as UTC and strings with one are converted, so "Z" and
 /// "+03:00" forms compare on the same clock. A null or unparsable value is a UserError.
 /// </summary>
 public static DateTime Utc(string value) { DateTime d; if (!DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d)) throw new UserError("Tarih okunamadı."); return d; }
 /// <summary>
 /// Drafts may be blank, but publishing needs a title and a body. The publish time must always
 /// parse, and an expiry equal to it is rejected just like an earlier one.
 /// </summary>
 static void Validate(NewsRevision r, bool publish) { if (r == null || !new[] { "announcement", "event", "maintenance", "release-notes" }.Contains(r.Type)) throw new UserError("İçerik türünü seç."); if ((r.Title ?? "").Length > 140 || (r.Body ?? "").Length > 8000) throw new UserError("Başlık en fazla 140, metin en fazla 8000 karakter olabilir."); if (publish && (string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.Body))) throw new UserError("Yayımlamadan önce başlık ve metni doldur."); DateTime s = Utc(r.PublishAtUtc); if (!string.IsNullOrEmpty(r.ExpiresAtUtc) && Utc(r.ExpiresAtUtc) <= s) throw new UserError("Bitiş zamanı yayın zamanından sonra olmalı."); }
 static void Audit(NewsDocument d, string action) { d.History.Add(new NewsAudit { Action = action, AtUtc = DateTime.UtcNow.ToString("o"), Revision = d.Draft.Revision }); }
 void Save(NewsDatabase d) { Atomic.Write(StorePath, Json.Write(d)); }
 /// <summary>
 /// Newest-first ordering uses the draft revision count, not any date.
 /// </summary>
 public List<NewsDocument> All() { return Load().Items.OrderByDescending(x => x.Draft.Revision).ToList(); }
 public NewsDocument SaveDraft(string id, string title, string body, string type, DateTime? publishUtc, DateTime? expiresUtc) {
  // An id that is given but not found is an error rather than a new document; a null or empty id
  // creates a new one.
  using (Lock()) { NewsDatabase store = Load(); NewsDocument d = null; if (!string.IsNullOrEmpty(id)) { d = store.Items.FirstOrDefault(x => x.Id == id); if (d == null) throw new UserError("Duyuru bulunamadı."); }
   if (d == null) { d = new NewsDocument { Id = Guid.NewGuid().ToString("N") }; store.Items.Add(d); }
   // Text is trimmed before the length checks, and a missing publish time means now. Revision
   // example: a document whose draft is at 3 gets 4, and a new document gets 1.
   NewsRevision r = new NewsRevision { Title = (title ?? "").Trim(), Body = (body ?? "").Trim(), Type = type, PublishAtUtc = (publishUtc ?? DateTime.UtcNow).ToUniversalTime().ToString("o"), ExpiresAtUtc = expiresUtc == null ? null : expiresUtc.Value.ToUniversalTime().ToString("o"), Revision = d.Draft == null ? 1 : d.Draft.Revision + 1 };
   // Validation runs before d.Draft is replaced, so a rejected draft leaves both the stored
   // document and the file untouched.
   Validate(r, false); d.Draft = r; Audit(d, "draft-saved"); Save(store); return d; }
 }
 public NewsDocument Publish(string id) {
  // The draft is checked with publish rules, so a null draft fails as a type error. Publishing the
  // same revision twice returns without auditing or saving. The JSON round trip gives Published
  // its own instance, so later draft saves do not change it.
  using (Lock()) { NewsDatabase store = Load(); NewsDocument d = store.Items.FirstOrDefault(x => x.Id == id); if (d == null) throw new UserError("Önce taslağı kaydet."); Validate(d.Draft, true); if (d.Published != null && d.Published.Revision == d.Draft.Revision) return d; d.Published = Json.Read<NewsRevision>(Json.Write(d.Draft)); Audit(d, "published"); Save(store); return d; }
 }
 /// <summary>
 /// Withdrawal clears Published even when it was already null, and it still records an audit entry.
 /// </summary>
 public void Unpublish(string id) { using (Lock()) { NewsDatabase store = Load(); NewsDocument d = store.Items.FirstOrDefault(x => x.Id == id); if (d == null) throw new UserError("Duyuru bulunamadı."); d.Published = null; Audit(d, "unpublished"); Save(store); } }
 /// <summary>
 /// An item is visible when it is published, its publish time is at or before now, and it has no
 /// expiry or one after now. The newest publish time comes first. Example: publish 10:00 with
 /// expiry 12:00 is shown at 10:00 and 11:59 but not at 12:00.
 /// </summary>
 static Dictionary<string, object> Feed(NewsDatabase data, DateTime now) { List<object> visible = data.Items.Where(i => i.Published != null && Utc(i.Published.PublishAtUtc) <= now && (string.IsNullOrEmpty(i.Published.ExpiresAtUtc) || Utc(i.Published.ExpiresAtUtc) > now)).OrderByDescending(i => Utc(i.Published.PublishAtUtc)).Select(i => (object)new { id = i.Id, revision = i.Published.Revision, type = i.Published.Type, title = i.Published.Title, bodyMarkdown = i.Published.Body, publishedAt = i.Published.PublishAtUtc, expiresAt = i.Published.ExpiresAtUtc }).ToList(); return new Dictionary<string, object> { { "items", visible } }; }
 /// <summary>
 /// Loads without the lock. A caller may pass the moment to evaluate instead of using the current
 /// UTC time.
 /// </summary>
 public Dictionary<string, object> Public(DateTime? now = null) { return Feed(Load(), now ?? DateTime.UtcNow); }
 /// <summary>
 /// Any unknown or null type falls back to the announcement label.
 /// </summary>
 public static string TypeName(string type) { if (type == "event") return "Etkinlik"; if (type == "maintenance") return "Bakım"; if (type == "release-notes") return "Sürüm notu"; return "Duyuru"; }
}
}
