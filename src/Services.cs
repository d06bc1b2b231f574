/*
 * Makes sure a 64-bit Java 25 runtime is ready, then builds the game's launch arguments.
 * EnsureAsync uses the configured Java path if one is set. Otherwise it uses a previously unpacked
 * runtime, or downloads, verifies, extracts and probes one. Extract checks every archive entry
 * before writing anything. PreparedGame.Arguments combines account details and memory size with
 * the version's argument templates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using HttpClient = System.Net.Http.HttpClient;
namespace ObdeDex {
/// <summary>
/// Downloads are checked against ArchiveSize in bytes and ArchiveHash as a SHA-256 hex digest.
/// Build also names the install folder.
/// </summary>
public sealed class JavaRuntime{public const string Build="25.0.5+8";public const string ArchiveUrl="https://github.com/adoptium/temurin25-binaries/releases/download/jdk-25.0.5%2B8/OpenJDK25U-jre_x64_windows_hotspot_25.0.5_8.zip";public const string ArchiveHash="da78d54a2fcdbba1e92d5e3f07dd30236f96297891c4a21a781c3f38f5c0beae";public const long ArchiveSize=58589419;private readonly AppStore store;private readonly Web web;private readonly AppLog log;
public JavaRuntime(AppStore store,Web web,AppLog log){this.store=store;this.web=web;this.log=log;}
/// <summary>
/// Runs "java -version" and requires output such as version "25.0.5", where 25 is followed by a
/// dot, quote, plus or hyphen, so "250" fails. The output must also mention a 64-bit architecture.
/// Returns the first non-empty output line.
/// </summary>
public static async Task<string>ProbeAsync(string executable,string directory,CancellationToken token){string result=await ProcessRunner.CaptureAsync(executable,new[]{"-version"},directory,10,token).ConfigureAwait(false);if(!Regex.IsMatch(result,"(?:openjdk|java) version \"25(?:[.\"+-])"))throw new UserError("Seçilen Java sürümü 25 değil.");if(!Regex.IsMatch(result,"(?i)(64-bit|amd64|x86_64)"))throw new UserError("64 bit Java 25 gerekli.");return result.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"Java 25";}
/// <summary>
/// A user-chosen JavaPath is only probed, never replaced. A failed probe throws rather than falling
/// back to the bundled runtime.
/// </summary>
public async Task<string>EnsureAsync(Settings settings,Action<string,double> progress,CancellationToken token){if(!string.IsNullOrWhiteSpace(settings.JavaPath)){await ProbeAsync(settings.JavaPath,store.Root,token).ConfigureAwait(false);return settings.JavaPath;}
// Build "25.0.5+8" gives the folder "temurin-25.0.5-8".
string root=Path.Combine(store.Root,"runtime","temurin-"+Build.Replace('+','-'));string java=SafePath.Inside(root,"jdk-"+Build+"-jre/bin/java.exe");if(File.Exists(java)){await ProbeAsync(java,store.Root,token).ConfigureAwait(false);return java;}
// The progress callback may be null. An unknown total reports 0 instead of dividing by zero.
string archive=SafePath.Inside(store.Root,"downloads/java-"+ArchiveHash+".zip");await web.DownloadAsync(ArchiveUrl,archive,ArchiveSize,"SHA256",ArchiveHash,(n,total)=>{if(progress!=null)progress("Java 25 hazırlanıyor",total>0?(double)n/total:0);},token).ConfigureAwait(false);
Extract(archive,root,false);await ProbeAsync(java,store.Root,token).ConfigureAwait(false);log.Write("Java 25 hazırlandı · Temurin "+Build);return java;}
/// <summary>
/// This first pass rejects the whole archive before anything is written if it has over 50000
/// entries or more than 1 GiB uncompressed. It also rejects any entry whose Unix mode bits mark a
/// symbolic link (0xA000 under the 0xF000 type mask).
/// </summary>
public static void Extract(string zipPath,string root,bool nativesOnly){SafePath.Check(root);Directory.CreateDirectory(root);long total=0;using(ZipArchive zip=ZipFile.OpenRead(zipPath)){if(zip.Entries.Count>50000)throw new UserError("Arşiv çok fazla dosya içeriyor.");foreach(ZipArchiveEntry e in zip.Entries){if(!e.FullName.EndsWith("/")){SafePath.Inside(root,e.FullName);total+=e.Length;if(total>1024L*1024L*1024L||((e.ExternalAttributes>>16)&unchecked((int)0xf000))==unchecked((int)0xa000))throw new UserError("Arşiv güvenlik sınırını aşıyor.");}}
// Skips META-INF. With nativesOnly, only .dll files are written. Existing files are overwritten
// and flushed to disk.
foreach(ZipArchiveEntry e in zip.Entries){if(e.FullName.EndsWith("/")||e.FullName.StartsWith("META-INF/"))continue;if(nativesOnly&&!e.FullName.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))continue;string dest=SafePath.Inside(root,e.FullName);Directory.CreateDirectory(Path.GetDirectoryName(dest));using(Stream input=e.Open())using(FileStream output=new FileStream(dest,FileMode.Create,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}}}}}
public sealed class PreparedGame{public string Java;public string Root;public string VersionId;public string MainClass;public List<string>JvmArguments;public List<string>GameArguments;public Dictionary<string,string>Variables;
/// <summary>
/// The added keys must not already exist in Variables, because the initializer calls Add. Any
/// ${name} without a value throws. For example, memoryMb 4096 produces "-Xmx4096M". The order is
/// heap flags, JVM arguments, main class, then game arguments.
/// </summary>
public List<string>Arguments(GameAccount account,int memoryMb){Dictionary<string,string>vars=new Dictionary<string,string>(Variables){{"auth_player_name",account.Name},{"auth_uuid",account.Id},{"auth_access_token",account.AccessToken},{"auth_xuid",account.Xuid ?? ""},{"user_type","msa"},{"version_type","release"},{"clientid",account.ClientId ?? ""},{"user_properties","{}"}};Func<string,string>expand=value=>Regex.Replace(value,@"\$\{([^}]+)\}",match=>{string found;if(!vars.TryGetValue(match.Groups[1].Value,out found))throw new UserError("Oyun argümanı desteklenmiyor: "+match.Groups[1].Value);return found;});List<string>args=new List<string>{"-Xms512M","-Xmx"+memoryMb+"M","-XX:+UseG1GC"};args.AddRange(JvmArguments.Select(expand));args.Add(MainClass);args.AddRange(GameArguments.Select(expand));return args;}}
}
