/*
 * The launcher's log: every line is time-stamped, appended to logs/launcher.log under the data
 * folder and kept in a short in-memory list for the Logs page. Values handed to Secret are masked in
 * every later line, so account tokens never reach the file or the page.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
namespace ObdeDex {
public sealed class AppLog {
 readonly object gate = new object(); readonly string path; readonly List<string> recent = new List<string>(); readonly HashSet<string> secrets = new HashSet<string>();
 public event Action Added;
 public AppLog(string root) { path = SafePath.Inside(root, "logs/launcher.log"); Directory.CreateDirectory(Path.GetDirectoryName(path)); }
 public void Secret(string value) { if (string.IsNullOrEmpty(value)) return; lock (gate) secrets.Add(value); }
 /// <summary>
 /// Safe from any thread; the file append is best effort, so a locked log file never stops the
 /// launcher. The list keeps the newest 500 lines.
 /// </summary>
 public void Write(string line) {
  lock (gate) {
   string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + secrets.OrderByDescending(s => s.Length).Aggregate(line ?? "", (current, secret) => current.Replace(secret, "***"));
   recent.Add(text); if (recent.Count > 500) recent.RemoveAt(0);
   try { File.AppendAllText(path, text + Environment.NewLine, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  var handler = Added; if (handler != null) handler();
 }
 public List<string> Snapshot() { lock (gate) return recent.ToList(); }
}
}
