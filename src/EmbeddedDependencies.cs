/*
 * Resolves the MSAL assemblies the build embeds in the exe, and the NativeInterop assembly and
 * msalruntime.dll that MicrosoftRuntime unpacks into a folder at run time.
 */
using System; using System.IO; using System.Reflection; using System.Runtime.InteropServices;
namespace ObdeDex {
public static class EmbeddedDependencies {
 static readonly object gate = new object(); static bool installed; static string runtime;
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibrary(string path);
 public static void Install() {
  lock (gate) { if (installed) return; installed = true; }
  AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
   string name = new AssemblyName(args.Name).Name;
   if (name == "Microsoft.Identity.Client.NativeInterop") { string folder = runtime; return folder == null ? null : Assembly.LoadFrom(Path.Combine(folder, name + ".dll")); }
   using (Stream stream = typeof(EmbeddedDependencies).Assembly.GetManifestResourceStream("ObdeDex.Embedded." + name + ".dll")) {
    if (stream == null) return null;
    using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); return Assembly.Load(buffer.ToArray()); }
   }
  };
 }
 /// <summary>
 /// Called after MicrosoftRuntime has checked the folder's files.
 /// </summary>
 public static void BindRuntime(string folder) { runtime = folder; }
 public static void Native() {
  string folder = runtime; if (folder == null) throw new UserError("Windows hesap bileşeni hazır değil; Microsoft hesabını yeniden bağla.");
  if (LoadLibrary(SafePath.Inside(folder, "msalruntime.dll")) == IntPtr.Zero) throw new UserError("Windows hesap bileşeni yüklenemedi.");
 }
}
}
