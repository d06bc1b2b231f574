/*
 * Starts the launcher. It reads command-line options, allows only one process per data folder,
 * loads deployment settings from beside the executable, builds the controller and window, and runs
 * the WPF message loop. The preview and exit-after options let a run render a page to a file or
 * close itself after a delay. Any startup failure is written to startup-error.txt in the data
 * folder, and the process returns 1.
 */
using System; using System.IO; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Windows; using System.Windows.Threading; namespace ObdeDex {
public static class Program {
 public const string Version = "1.2.0";
 [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
 [STAThread] public static int Main(string[] args) {
  string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdeDex"), preview = null, previewPage = "Home";
  int exitAfter = 0;
  // Each option consumes the argument after it. An option given last without a value is ignored,
  // and an unparsable --exit-after leaves 0, which means no timer.
  for (int i = 0; i < args.Length; i++) {
   if (args[i] == "--data-dir" && i + 1 < args.Length) dataDir = Path.GetFullPath(args[++i]);
   else if (args[i] == "--preview" && i + 1 < args.Length) preview = Path.GetFullPath(args[++i]);
   else if (args[i] == "--preview-page" && i + 1 < args.Length) previewPage = args[++i];
   else if (args[i] == "--exit-after" && i + 1 < args.Length) int.TryParse(args[++i], out exitAfter);
  }
  // The mutex name comes from a hash of the upper-cased full data path, so paths that differ only
  // in letter case share one instance. A second process exits with 0 without showing anything.
  bool created; using (Mutex single = new Mutex(true, "Local\\ObdeDex-" + Atomic.HashBytes(Encoding.UTF8.GetBytes(dataDir.ToUpperInvariant())).Substring(0, 24), out created)) {
   if (!created) return 0;
   try {
    SetCurrentProcessExplicitAppUserModelID("ObdeDex.Launcher");
    Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
    AppStore store = new AppStore(dataDir);
    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json");
    Deployment d = File.Exists(file) ? Json.Read<Deployment>(File.ReadAllText(file)) : new Deployment();
    // A missing launcher.json yields a default Deployment, which still fails here if it has no
    // PublicKeys.
    if (d == null || d.PublicKeys == null) throw new UserError("Launcher bağlantı ayarları okunamadı.");
    LauncherController controller = new LauncherController(store, d, null, null, null);
    WindowShell shell = new WindowShell(controller);
    app.MainWindow = shell.Window;
    // Marking the exception handled keeps the window running. Only the exception type name is
    // logged.
    app.DispatcherUnhandledException += (s, e) => { controller.Log.Write("Arayüz hatası [" + e.Exception.GetType().Name + "]"); controller.Message = "Bir işlem tamamlanamadı. Kayıtlar bölümüne bakabilirsin."; e.Handled = true; };
    // Waiting for ApplicationIdle after ContentRendered lets layout finish before the page is
    // switched and captured.
    if (preview != null) { shell.Window.ContentRendered += (s, e) => shell.Window.Dispatcher.BeginInvoke((Action)(() => { shell.PreviewPage(previewPage); shell.SavePreview(preview); }), DispatcherPriority.ApplicationIdle); }
    if (exitAfter > 0) { DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(exitAfter) }; timer.Tick += (s, e) => { timer.Stop(); shell.Exit(); }; timer.Start(); }
    app.Run(shell.Window);
    return 0;
   } catch (Exception x) { try { Directory.CreateDirectory(dataDir); Atomic.Write(Path.Combine(dataDir, "startup-error.txt"), x.GetType().Name + Environment.NewLine + x.Message + Environment.NewLine + x.GetBaseException().Message + Environment.NewLine + x.StackTrace); } catch { } return 1; }
   finally { single.ReleaseMutex(); }
  }
 }
}
}
