/*
 * Small records and helpers the controller and window share: a news item as the launcher shows
 * it, the installed-pack snapshot, a flag that coalesces change events, and the Drive links that
 * a google-drive pack file downloads from.
 */
using System; using System.Collections.Generic; using System.Text.RegularExpressions; using System.Threading;
namespace ObdeDex {
public sealed class NewsItem { public string Title, Body, Type; public DateTime PublishedUtc; }
public sealed class InstalledPackInfo {
 public readonly bool HasPack, Invalid, DownloadOnly; public readonly string Version, NeoForge; public readonly int FileCount;
 public InstalledPackInfo(PackManifest pack, bool invalid) { HasPack = pack != null; Invalid = invalid; Version = pack?.Version; NeoForge = pack?.NeoForge; FileCount = pack == null ? 0 : pack.Files.Count; DownloadOnly = LauncherController.DownloadOnly(pack); }
}
public sealed class ChangeSignal {
 int flag;
 public void Set() { Interlocked.Exchange(ref flag, 1); }
 public bool Take() { return Interlocked.Exchange(ref flag, 0) == 1; }
}
public static class GoogleDriveLinks {
 const string Download = "https://drive.usercontent.google.com/download?id=";
 public static string DownloadUrl(Dictionary<string, object> source) {
  string id = Json.Str(source, "fileId", "");
  if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{10,200}$")) throw new UserError("Drive dosya kimliği eksik veya geçersiz.");
  return Download + id + "&export=download";
 }
 /// <summary>
 /// Drive's warning page carries the confirm token, and a uuid where it has one, as hidden form
 /// fields; the download is asked for again with them.
 /// </summary>
 public static string Confirmation(string html, string id) {
  Func<string, string> field = name => { var m = Regex.Match(html ?? "", "name=\"" + name + "\"\\s+value=\"([A-Za-z0-9_-]+)\""); return m.Success ? m.Groups[1].Value : null; };
  string confirm = field("confirm"), uuid = field("uuid");
  if (confirm == null) throw new UserError("Drive indirme onayı bulunamadı.");
  return DownloadUrl(new Dictionary<string, object> { { "fileId", id } }) + "&confirm=" + confirm + (uuid == null ? "" : "&uuid=" + uuid);
 }
}
}
