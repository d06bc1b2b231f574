/*
 * Holds one server's status, shows it as a Turkish line, and turns it into data and back. Data
 * sets expiresAt 30 seconds after ObservedUtc; FromData checks that expiry, name, state and
 * counts, using defaults instead of failing.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace ObdeDex{
public sealed class GameServerStatus{
 public string Name="OBDEDEX RPG";
 public string State="unknown";
 public DateTime ObservedUtc=DateTime.UtcNow;
 public int? Online;
 public int? Maximum;
 public long? LatencyMs;
 public string Line{get{
   switch(State){
    // Counts show only when both Online and Maximum are set.
    case "online": return Online.HasValue && Maximum.HasValue ? "Çevrimiçi · "+Online+" / "+Maximum+" oyuncu" : "Çevrimiçi · oyuncu sayısı alınamadı";
    case "offline": return "Çevrimdışı";
    case "maintenance": return "Bakım sürüyor";
    case "starting": return "Sunucu açılıyor";
    default: return "Duruma ulaşılamıyor";
   }
 }}
 /// <summary>
 /// players stays null unless both counts exist; "o" round-trip times let FromData parse expiresAt.
 /// </summary>
 public object Data()=>new {name=Name,state=State,players=(Online.HasValue&&Maximum.HasValue)?(object)new{online=Online.Value,max=Maximum.Value}:null,latencyMs=LatencyMs,observedAt=ObservedUtc.ToString("o"),expiresAt=ObservedUtc.AddSeconds(30).ToString("o")};
 public static GameServerStatus FromData(Dictionary<string,object> data){
  GameServerStatus s=new GameServerStatus();
  string raw=Json.Str(data,"name",s.Name);
  // Control characters go first, so the 100-character cap counts only kept ones.
  s.Name=new string(raw.Where(c=>!char.IsControl(c)).Take(100).ToArray());
  if(string.IsNullOrWhiteSpace(s.Name)) s.Name="OBDEDEX RPG";
  s.State=Json.Str(data,"state","unknown");
  if(!new[]{"online","offline","maintenance","starting","unknown"}.Contains(s.State)) s.State="unknown";
  DateTime expires;
  // An unparseable or past expiry makes the state unknown, which also drops the counts below.
  if(!DateTime.TryParse(Json.Str(data,"expiresAt",""),null,System.Globalization.DateTimeStyles.AdjustToUniversal|System.Globalization.DateTimeStyles.AssumeUniversal,out expires)||expires<=DateTime.UtcNow) s.State="unknown";
  Dictionary<string,object> p=Json.Map(data,"players");
  long online=Json.Num(p,"online",-1),max=Json.Num(p,"max",-1);
  // Both counts must be 0 to 1,000,000; online 5 with max -1 stores neither.
  if(s.State=="online"&&online>=0&&online<=1000000&&max>=0&&max<=1000000){s.Online=(int)online;s.Maximum=(int)max;}
  return s;
 }
}}
