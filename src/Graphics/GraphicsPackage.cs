/*
 * Installs a graphics profile into the game's config files. Bindings checks a profile's data and
 * lists its files with their settings; ApplyFromLauncher, holding the game folder's lease, records
 * a Journal of every file's old and new values before it edits them through ConfigText.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions;
namespace ObdeDex.Graphics {
public static class GraphicsPackage {
 static readonly string[] Formats = { "json", "json5", "toml", "java-properties", "minecraft-options" };
 public static string Inside(string root, string relative) { return SafePath.Inside(root, relative); }
 /// <summary>
 /// Returns each file with Path, Format and the settings to apply (a missing Setting removes its
 /// key); any fault in the data throws, so nothing is written for a bad profile.
 /// </summary>
 public static List<FileChange> Bindings(string root, Dictionary<string, object> data) {
  if (Json.Num(data, "schemaVersion", 0) != 1 || Array.IndexOf(PerformanceProfiles.Ids, Json.Str(data, "profile", "")) < 0) throw new FormatException("Profil verisi desteklenmiyor.");
  var files = Json.List(data, "files").Select(Json.Map).ToList();
  if (files.Count == 0) throw new FormatException("Profil dosya listesi boş.");
  var result = new List<FileChange>();
  foreach (var file in files) {
   string path = Json.Str(file, "path", ""), format = Json.Str(file, "format", ""); SafePath.Managed(root, path);
   if (Array.IndexOf(Formats, format) < 0) throw new FormatException("Config biçimi desteklenmiyor: " + format);
   var settings = new Dictionary<string, Setting>();
   foreach (var pair in Json.Map(file, "settings")) {
    bool valid = format == "json" || format == "json5" ? pair.Key.StartsWith("/", StringComparison.Ordinal) : format == "toml" ? Regex.IsMatch(pair.Key, @"^[A-Za-z0-9_-]+(\.[A-Za-z0-9_-]+)*$") : Regex.IsMatch(pair.Key, @"^[^\s:=#!]+$");
    if (!valid || (pair.Value != null && (!(pair.Value is string raw) || raw.Length == 0 || raw.IndexOfAny(new[] { '\r', '\n' }) >= 0))) throw new FormatException("Profil ayarı geçersiz: " + pair.Key);
    settings[pair.Key] = pair.Value == null ? new Setting() : new Setting((string)pair.Value);
   }
   if (settings.Count == 0 || result.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) throw new FormatException("Profil dosyası geçersiz: " + path);
   result.Add(new FileChange { Path = path, Format = format, Applied = settings });
  }
  return result;
 }
 static string Hash(string text) { return Atomic.HashBytes(Encoding.UTF8.GetBytes(text)); }
 public static string ApplyFromLauncher(string root, string storedProfilePath, FileStream lease) {
  if (lease == null || !lease.CanRead) throw new InvalidOperationException("Oyun klasörü kilidi alınmadan profil uygulanamaz.");
  SafePath.Check(storedProfilePath);
  var data = Json.Object(File.ReadAllText(storedProfilePath, Encoding.UTF8));
  var files = Bindings(root, data);
  var texts = new List<string>(); int changed = 0;
  foreach (var file in files) {
   string full = SafePath.Managed(root, file.Path); file.Existed = File.Exists(full);
   string text = file.Existed ? File.ReadAllText(full, Encoding.UTF8) : ""; file.OldHash = file.Existed ? Hash(text) : null;
   file.Before = file.Applied.ToDictionary(s => s.Key, s => ConfigText.Get(text, file.Format, s.Key));
   foreach (var setting in file.Applied) if (!ConfigText.Equal(file.Before[setting.Key], setting.Value)) { text = ConfigText.Edit(text, file.Format, setting.Key, setting.Value); changed++; }
   file.NewHash = Hash(text); texts.Add(text);
  }
  var journal = new Journal { Id = Guid.NewGuid().ToString("N"), Kind = "launcher", Profile = Json.Str(data, "profile", ""), Phase = "prepared", Files = files };
  string journalPath = Inside(root, ".obdedex-graphics/journals/" + journal.Id + ".json");
  Atomic.Write(journalPath, Json.Write(journal));
  for (int i = 0; i < files.Count; i++) if (files[i].NewHash != files[i].OldHash) Atomic.Write(SafePath.Managed(root, files[i].Path), texts[i]);
  journal.Phase = "done"; Atomic.Write(journalPath, Json.Write(journal));
  return "Performans profili uygulandı: " + PerformanceProfiles.Names[Array.IndexOf(PerformanceProfiles.Ids, journal.Profile)] + " · " + changed + " ayar değişti.";
 }
}
}
