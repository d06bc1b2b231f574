/*
 * Hashes bytes and files as lowercase hex, and writes files so that no reader ever sees half of
 * one: the bytes go to a temporary file beside the target, are flushed to disk, and then replace it.
 */
using System; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text;
namespace ObdeDex {
public static class Atomic {
 public static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }
 public static string HashBytes(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
 /// <summary>
 /// algorithm is "SHA256" or "SHA1", as the downloads name them.
 /// </summary>
 public static string Hash(string path, string algorithm) {
  using (HashAlgorithm h = algorithm == "SHA1" ? (HashAlgorithm)SHA1.Create() : algorithm == "SHA256" ? SHA256.Create() : throw new UserError("Desteklenmeyen özet türü.")) using (var stream = File.OpenRead(path)) return Hex(h.ComputeHash(stream));
 }
 public static void Write(string path, string text) { WriteBytes(path, new UTF8Encoding(false).GetBytes(text)); }
 public static void WriteBytes(string path, byte[] bytes) {
  path = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
  string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try {
   using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
   if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
  } finally { if (File.Exists(temp)) File.Delete(temp); }
 }
}
}
