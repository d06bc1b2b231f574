/*
 * Holds the launcher's visual theme and the game's language settings. ReleaseTheme starts from
 * built-in defaults, takes overrides from a pack's presentation data, and validates every field
 * before it is used or returned. GamePreferences rewrites options.txt so the game starts in the
 * chosen language, adding or removing the launcher's Turkish resource pack to match.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions;
namespace ObdeDex {
public sealed class ReleaseTheme {
 public const string Folder = "obdedex/theme/";
 public string Title = "OBDEDEX RPG", Version = "", GameServer = "obdedex.example", Accent = "#72CCFF", Background = "#10162C", Button = "#22365A";
 public string[] Splashes = new[] { "Son bir görev, sonra çıkıyoruz.", "Ders çalışıyorduk, sunucu açıldı.", "Eşyaları yine lavda unuttuk." };
 public static ReleaseTheme Read(Dictionary<string, object> data) {
  // Null or empty data returns the defaults without validation.
  ReleaseTheme t = new ReleaseTheme(); if (data == null || data.Count == 0) return t;
  // Version falls back to an empty string rather than the current value.
  t.Title = Json.Str(data, "title", t.Title); t.Version = Json.Str(data, "version", ""); t.GameServer = Json.Str(data, "gameServer", t.GameServer);
  t.Accent = Json.Str(data, "accent", t.Accent); t.Background = Json.Str(data, "background", t.Background); t.Button = Json.Str(data, "button", t.Button);
  // Splashes are replaced only when the key is present, and each entry is converted to a string.
  if (data.ContainsKey("splashes")) t.Splashes = Json.List(data, "splashes").Select(Convert.ToString).ToArray();
  t.Validate(); return t;
 }
 public void Validate() {
  if (string.IsNullOrWhiteSpace(Title) || Title.Length > 100 || Title.Any(char.IsControl) || Version.Length > 64 || Version.Any(char.IsControl)) throw new UserError("Tema adı/sürümü geçersiz.");
  foreach (string value in new[] { Accent, Background, Button }) if (!Regex.IsMatch(value ?? "", "^#[a-fA-F0-9]{6}$")) throw new UserError("Tema rengi #RRGGBB biçiminde olmalı.");
  Uri uri; if (!Uri.TryCreate("tcp://" + GameServer, UriKind.Absolute, out uri) || uri.HostNameType == UriHostNameType.Unknown || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || (uri.Port != -1 && (uri.Port < 1 || uri.Port > 65535) || GameServer.Length > 253)) throw new UserError("Minecraft adresini SUNUCU veya SUNUCU:PORT biçiminde yaz.");
  if (Splashes == null || Splashes.Length > 64 || Splashes.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 140 || x.Any(char.IsControl))) throw new UserError("En fazla 64 kısa şaka satırı gir.");
 }
 /// <summary>
 /// Validates again, so fields changed after Read are never returned unchecked.
 /// </summary>
 public object Data() { Validate(); return new { schemaVersion = 1, title = Title, version = Version, gameServer = GameServer, accent = Accent, background = Background, button = Button, splashes = Splashes }; }
 /// <summary>
 /// When the presentation data gives no version, the pack's version is used after reformatting.
 /// </summary>
 public static ReleaseTheme FromPack(PackManifest pack) { ReleaseTheme t = Read(Json.Map(Json.Object(pack.Payload), "presentation")); if (t.Version.Length == 0) t.Version = DisplayVersion(pack.Version); return t; }
 /// <summary>
 /// A trailing -dev, -alpha or -beta number becomes a middle-dot suffix, so 1.3.0-beta.4 becomes
 /// 1.3.0 · 4. Other versions stay as they are.
 /// </summary>
 static string DisplayVersion(string value) { return Regex.Replace(value ?? "", "-(?:dev|alpha|beta)\\.(\\d+)$", " · $1"); }
}
public static class GamePreferences {
 /// <summary>
 /// Every lang: and resourcePacks: line is removed, one of each is appended, and the original line
 /// ending is kept. Only the last resourcePacks value is read; it is wrapped in an object so the
 /// JSON reader can parse the array, and a value that is not an array of strings stops before
 /// anything is written. The launcher's pack is always removed and is added back at the end only
 /// for tr_tr when the zip exists, so switching to en_us drops it. Example:
 /// resourcePacks:["vanilla"] with tr_tr becomes
 /// resourcePacks:["vanilla","file/ObdeDex-Turkce.zip"].
 /// </summary>
 public static void Apply(string root, string language) { if (language != "tr_tr" && language != "en_us") throw new UserError("Oyun dili desteklenmiyor."); string p = SafePath.Inside(root, "options.txt"); string c = File.Exists(p) ? File.ReadAllText(p) : ""; string ending = c.Contains("\r\n") ? "\r\n" : "\n"; string[] lines = c.Replace("\r\n", "\n").Split('\n'); var result = lines.Where(x => !x.StartsWith("lang:", StringComparison.Ordinal) && !x.StartsWith("resourcePacks:", StringComparison.Ordinal)).ToList(); string existingRaw = lines.LastOrDefault(x => x.StartsWith("resourcePacks:", StringComparison.Ordinal)); List<string> packs = new List<string>(); if (existingRaw != null) { try { var parsed = Json.Object("{\"packs\":" + existingRaw.Substring(14) + "}"); object item = parsed["packs"]; if (!(item is object[]) && !(item is System.Collections.ArrayList)) throw new FormatException(); var existing = Json.List(parsed, "packs"); if (existing.Any(x => !(x is string))) throw new FormatException(); packs = existing.Cast<string>().ToList(); } catch { throw new UserError("Mevcut kaynak paketi seçimi okunamadı; options.txt değiştirilmedi."); } } packs.RemoveAll(x => x == "file/ObdeDex-Turkce.zip"); if (language == "tr_tr" && File.Exists(SafePath.Managed(root, "resourcepacks/ObdeDex-Turkce.zip"))) packs.Add("file/ObdeDex-Turkce.zip"); while (result.Count > 0 && result[result.Count - 1] == "") result.RemoveAt(result.Count - 1); result.Add("resourcePacks:" + Json.Write(packs)); result.Add("lang:" + language); Atomic.Write(p, string.Join(ending, result) + ending); }
}
}
