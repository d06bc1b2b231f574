/*
 * Holds the launcher's own data folder and its settings: AppStore loads and saves settings.json,
 * and Settings carries the player's choices with Validate refusing any the launcher cannot use.
 */
using System; using System.IO; using System.Linq;
namespace ObdeDex {
public sealed class AppStore {
 public readonly string Root;
 public AppStore(string root) { Root = Path.GetFullPath(root); SafePath.Check(Root); Directory.CreateDirectory(Root); }
 public string SettingsPath { get { return Path.Combine(Root, "settings.json"); } }
 public string CredentialPath { get { return Path.Combine(Root, "account.dat"); } }
 public Settings Load() {
  SafePath.Check(SettingsPath);
  var settings = File.Exists(SettingsPath) ? Json.Read<Settings>(File.ReadAllText(SettingsPath)) : null;
  return settings ?? new Settings { GameDirectory = Path.Combine(Root, "game") };
 }
 public void Save(Settings settings) { Atomic.Write(SettingsPath, Json.Write(settings)); }
}
public sealed class Settings {
 public string Channel { get; set; } = "release";
 public string GameDirectory { get; set; }
 public string Language { get; set; } = "tr_tr";
 public string JavaPath { get; set; } = "";
 public int MemoryMb { get; set; } = 6144;
 public bool RecommendedMemory { get; set; }
 public string GraphicsProfile { get; set; } = "";
 public bool BackgroundUpdates { get; set; } = true;
 public bool CloseToTray { get; set; }
 public void Validate() {
  if (!SafePath.Qualified(GameDirectory)) throw new UserError("Oyun klasörü tam bir yol olmalı.");
  if (Language != "tr_tr" && Language != "en_us") throw new UserError("Dil desteklenmiyor.");
  if (!new[] { "release", "dev", "alpha", "beta", "stable" }.Contains(Channel)) throw new UserError("Yayın kanalı tanınmıyor.");
  if (!PerformanceProfiles.Valid(GraphicsProfile)) throw new UserError("Performans profili tanınmıyor.");
  if (MemoryMb < 2048 || MemoryMb > 32768) throw new UserError("Oyun belleği 2 ile 32 GB arasında olmalı.");
  if (!string.IsNullOrEmpty(JavaPath) && !SafePath.Qualified(JavaPath)) throw new UserError("Java yolu tam bir yol olmalı.");
 }
}
public sealed class Deployment {
 public string ApiBaseUrl { get; set; }
 public string ServerId { get; set; }
 public string MicrosoftClientId { get; set; }
 public string DefaultChannel { get; set; }
 public string ServerCertificateSha256 { get; set; }
 /// <summary>
 /// Key id to RSA public key XML; null when launcher.json has none.
 /// </summary>
 public System.Collections.Generic.Dictionary<string, string> PublicKeys { get; set; }
 public bool HasApi { get { return !string.IsNullOrEmpty(ApiBaseUrl); } }
 public string Endpoint(string path) { return Web.Https(ApiBaseUrl).AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'); }
}
}
