/*
 * Chooses and applies game graphics profiles. Each profile id maps by array position to a display
 * name and a memory target, and the recommended memory is bounded by the RAM Windows reports. For
 * example, RecommendMb("ultra", 16000) rounds to 16 GB, takes 75% as 12 GB and returns 12288
 * instead of the 16384 target, while unknown memory (0) caps the result at 6144 and the floor is
 * always 2048. A request file in the game folder lets the game ask for a profile; ReadRequest
 * validates it and returns the exact text so Acknowledge can delete it only if it is unchanged.
 * Apply loads the profile's embedded JSON and ApplyData installs it, skipping the work when the
 * recorded profile name and content hash already match.
 */
using System; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Text; namespace ObdeDex { public static class PerformanceProfiles { public static readonly string[] Ids = new[] { "potato", "low", "medium", "high", "ultra" }; public static readonly string[] Names = new[] { "Potato", "Düşük", "Orta", "Yüksek", "Ultra" }; const string Request = ".obdedex-graphics/request.json"; [StructLayout(LayoutKind.Sequential)] struct Memory { public uint Length, Load; public ulong Total, Available, Page, AvailablePage, Virtual, AvailableVirtual, Extended; } [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref Memory memory); public static bool Valid(string id) { return string.IsNullOrEmpty(id) || Array.IndexOf(Ids, id) >= 0; } public static int TargetMb(string id) { int index = Array.IndexOf(Ids, id); if (index < 0) throw new UserError("Performans profili tanınmıyor."); return new[] { 6144, 6144, 8192, 12288, 16384 }[index]; } public static int RecommendMb(string id, long physicalMb) { int target = TargetMb(id); if (physicalMb <= 0) return Math.Min(target, 6144); int safe = (int)Math.Min(32768, Math.Floor(Math.Round(physicalMb / 1024.0) * 0.75) * 1024); return Math.Min(target, Math.Max(2048, safe)); } public static long PhysicalMb() { try { Memory memory = new Memory(); memory.Length = (uint)Marshal.SizeOf(memory); return GlobalMemoryStatusEx(ref memory) ? (long)(memory.Total / 1048576UL) : 0; } catch { return 0; } }
/// <summary>
/// The id is checked against Ids before it is used in the resource name, so only the five known
/// resources can be requested.
/// </summary>
public static string Data(string id) { if (Array.IndexOf(Ids, id) < 0) throw new UserError("Performans profili tanınmıyor."); using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObdeDex.Graphics." + id + ".json")) { if (stream == null) throw new UserError("Performans profili uygulama paketinde eksik."); using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd(); } }
/// <summary>
/// Requests over 4096 bytes, or without schemaVersion 1, a known profile and a GUID requestId, are
/// errors rather than being ignored. The raw text is returned unchanged so Acknowledge can match it
/// later.
/// </summary>
public static string ReadRequest(string root) { string p = ObdeDex.Graphics.GraphicsPackage.Inside(root, Request); if (!File.Exists(p)) return null; if (new FileInfo(p).Length > 4096) throw new UserError("Grafik seçim isteği çok büyük."); string raw = File.ReadAllText(p, Encoding.UTF8); var data = Json.Object(raw); Guid id; if (Json.Num(data, "schemaVersion", 0) != 1 || Array.IndexOf(Ids, Json.Str(data, "profile", "")) < 0 || !Guid.TryParse(Json.Str(data, "requestId", ""), out id)) throw new UserError("Grafik seçim isteği geçersiz."); return raw; }
/// <summary>
/// Deleting only when the file still equals raw keeps a newer request, written after ReadRequest,
/// from being lost.
/// </summary>
public static void Acknowledge(string root, string raw) { string p = ObdeDex.Graphics.GraphicsPackage.Inside(root, Request); if (File.Exists(p) && File.ReadAllText(p, Encoding.UTF8) == raw) File.Delete(p); }
public static void ClearRequest(string root) { string p = ObdeDex.Graphics.GraphicsPackage.Inside(root, Request); if (File.Exists(p)) File.Delete(p); }
/// <summary>
/// Reports the chosen profile (an empty string when none is chosen), the memory setting and the
/// detected RAM for the game to read. physicalMb is 0 when detection failed.
/// </summary>
public static void WriteGameState(Settings settings) { Atomic.Write(ObdeDex.Graphics.GraphicsPackage.Inside(settings.GameDirectory, ".obdedex-graphics/launcher-state.json"), Json.Write(new { schemaVersion = 1, profilesSupported = true, profile = settings.GraphicsProfile ?? "", memoryMb = settings.MemoryMb, physicalMb = PhysicalMb() })); }
/// <summary>
/// Having no selected profile means there is nothing to apply. UserError messages pass through
/// unchanged, and any other failure is wrapped into one.
/// </summary>
public static void Apply(Settings settings, AppStore store, FileStream lease, Action<string> log) { if (string.IsNullOrEmpty(settings.GraphicsProfile)) return; try { ApplyData(settings, store, lease, log, Data(settings.GraphicsProfile)); } catch (UserError) { throw; } catch (Exception x) { throw new UserError("Performans profili uygulanamadı: " + x.GetBaseException().Message); } }
/// <summary>
/// The hash of the profile's UTF-8 bytes names the stored copy and is compared with the applied
/// record, so the same profile and content are applied only once. The record is written only after
/// ApplyFromLauncher returns, so a failed apply is tried again next time; the text it returns goes
/// to the log.
/// </summary>
internal static void ApplyData(Settings settings, AppStore store, FileStream lease, Action<string> log, string data) { ObdeDex.Graphics.GraphicsPackage.Bindings(settings.GameDirectory, Json.Object(data)); string hash = Atomic.HashBytes(Encoding.UTF8.GetBytes(data)); string state = ObdeDex.Graphics.GraphicsPackage.Inside(settings.GameDirectory, ".obdedex-graphics/launcher-applied.json"); if (File.Exists(state)) { var applied = Json.Object(File.ReadAllText(state)); if (Json.Str(applied, "profile", "") == settings.GraphicsProfile && Json.Str(applied, "sha256", "") == hash) return; } string copy = SafePath.Inside(store.Root, "graphics-profiles/" + hash + ".json"); Atomic.Write(copy, data); try { log(ObdeDex.Graphics.GraphicsPackage.ApplyFromLauncher(settings.GameDirectory, copy, lease)); Atomic.Write(state, Json.Write(new { profile = settings.GraphicsProfile, sha256 = hash })); } catch (Exception x) { throw new UserError("Performans profili uygulanamadı: " + x.GetBaseException().Message); } } } }
