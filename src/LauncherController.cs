/*
 * Coordinates every launcher action (startup, sign-in, update checks, verification, rollback,
 * settings changes and game launch) so that only one runs at a time. Each public action goes
 * through Work, which runs it on the thread pool, refreshes the installed-pack snapshot
 * afterwards, turns failures into a status message and raises Changed. An update check reads the
 * channel endpoint, verifies the signed manifest envelope, caches theme images, stages files
 * through UpdateEngine and then calls Apply, which may defer until the game closes. PlayAsync
 * takes the game-folder gate, a mod lease and an admission bridge, starts the process, and hands
 * those resources to an exit watcher that releases them. A background loop polls the published
 * release and reruns a full check only when something changed or the last check is stale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex {
/// <summary>
/// The public status fields are written from thread-pool code (inside Work, the background loop,
/// the server-status request and the exit watcher), and subscribers to Changed read them after each
/// Notify.
/// </summary>
public sealed class LauncherController : IDisposable {
    private const string DownloadOnlyNotice = "Bu sürüm yalnız indirme denemesi. Admin'de bu seçimi kapatıp yeni Release sürümü yayımla.";
    public readonly AppStore Store;
    public readonly Deployment Config;
    public readonly AppLog Log;
    public readonly IAccountSession Authentication;
    private readonly Web web;
    private readonly IFileSource sources;
    private readonly IGamePreparer installer;
    private readonly NewsRepository content;
    /// <summary>
    /// These launch-session resources are set during PlayAsync. They are cleared either by its
    /// failure path or by the gameExit watcher once the process ends.
    /// </summary>
    private Process game;
    private FileStream gameGate;
    private Task gameExit;
    private IDisposable modLease;
    private GameAdmissionBridge admissionBridge;
    /// <summary>
    /// This gate has a capacity of one. Work tries it without waiting, so an action requested while
    /// another runs returns at once and does nothing.
    /// </summary>
    private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
    /// <summary>
    /// This source is cancelled only in Dispose. Its token reaches every Work action, the
    /// background loop and server-status requests.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private Task backgroundUpdates;
    /// <summary>
    /// Holds the channel plus the signed-manifest hash from the last successful staging. The
    /// background poll compares against it to detect a new release, and it is cleared when the
    /// channel or game directory changes.
    /// </summary>
    private string observedRelease;
    /// <summary>
    /// Guards serverCheck so that at most one server-status request is in flight.
    /// </summary>
    private readonly object serverStatusGate = new object();
    /// <summary>
    /// Stamped at each news refresh. The background poll uses it to limit refreshes to one every 30
    /// seconds.
    /// </summary>
    private DateTime lastCommunityUtc;
    private Task serverCheck;
    public string ServerName = "OBDEDEX RPG";
    public string ServerState = "unknown";
    /// <summary>
    /// The whole snapshot is replaced after every Work action. It is built with true only when
    /// reading the current manifest threw.
    /// </summary>
    private volatile InstalledPackInfo installedPack = new InstalledPackInfo(null, false);
    public double Progress;
    public string Message = "Maceraya hazırlan.";
    public DateTime? LastCheckUtc;
    public string UpdateStatus = "Paket bağlantısı bekleniyor";
    public string ServerStatus = "Durum bilgisi yok";
    public List<NewsItem> News = new List<NewsItem>();
    /// <summary>
    /// Backing delegate for Changed. It is updated only by compare-and-swap in the accessors below.
    /// </summary>
    private Action changed;
    /// <summary>
    /// Settings are loaded first because the default channel and UpdateEngine depend on them. Each
    /// optional collaborator falls back to the concrete implementation when null.
    /// </summary>
    public LauncherController(AppStore store, Deployment config, Web transport = null,
        IAccountSession accountSession = null, IGamePreparer gamePreparer = null)
    {
        Store = store; Config = config; Settings = store.Load(); Log = new AppLog(store.Root);
        web = transport ?? new Web(null, config);
        content = new NewsRepository(store.Root);
        // The deployment's default channel is adopted only on a first run, when no settings file
        // exists yet. It must also be one of the five known channel names.
        if (!File.Exists(store.SettingsPath) && new[] { "release", "dev", "alpha", "beta", "stable" }.Contains(config.DefaultChannel))
            Settings.Channel = config.DefaultChannel;
        sources = new PlatformSources(web, config);
        Updates = new UpdateEngine(Settings.GameDirectory, web, sources, Log);
        Authentication = accountSession ?? new Authentication(web, store, Log, config);
        installer = gamePreparer ?? new MinecraftInstaller(web, new JavaRuntime(store, web, Log), Log, store.Root);
        Log.Write("ObdeDex Launcher " + Program.Version + " başlatıldı.");
    }
    public Settings Settings { get; private set; }
    public UpdateEngine Updates { get; private set; }
    public InstalledPackInfo PackInfo { get { return installedPack; } }
    public ReleaseTheme TargetTheme { get; private set; }
    public string ThemeBannerPath { get; private set; }
    public string ThemeLogoPath { get; private set; }
    public string AccountHelpDetail { get; private set; }
    /// <summary>
    /// Lock-free subscription: the accessors retry until the combined delegate is swapped in
    /// against the exact value it was built from. This way concurrent add and remove calls never
    /// drop each other.
    /// </summary>
    public event Action Changed {
        add {
            Action original;
            do { original = changed; }
            while (original != Interlocked.CompareExchange(ref changed, original + value, original));
        }
        remove {
            Action original;
            do { original = changed; }
            while (original != Interlocked.CompareExchange(ref changed, original - value, original));
        }
    }
    /// <summary>
    /// Copies the delegate to a local first, so an unsubscribe between the null check and the call
    /// cannot leave it null.
    /// </summary>
    private void Notify() { var handler = changed; if (handler != null) handler(); }
    /// <summary>
    /// Clamps progress into 0 to 1. For example, 1.3 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private void Report(string text, double progress) {
        Message = text; Progress = Math.Max(0, Math.Min(1, progress)); Notify();
    }
    public bool Busy { get; private set; }
    /// <summary>
    /// Also asks the update guard, so this can be true while game is null. LaunchedGameRunning
    /// reflects only a process started by this instance.
    /// </summary>
    public bool GameRunning { get { return game != null || Updates.Guard.GameRunning(); } }
    public bool LaunchedGameRunning { get { return game != null; } }
    /// <summary>
    /// Picks the first available of these: the email, the username if it contains '@', otherwise
    /// the display name. Without an identity it uses the game account name, and without either it
    /// shows a prompt that depends on whether a saved credential file exists.
    /// </summary>
    public string AccountName {
        get {
            if (Authentication.Identity != null)
                return string.IsNullOrEmpty(Authentication.Identity.Email)
                    ? (string.IsNullOrEmpty(Authentication.Identity.Username) || !Authentication.Identity.Username.Contains("@")
                        ? Authentication.Identity.DisplayName : Authentication.Identity.Username)
                    : Authentication.Identity.Email;
            if (Authentication.Account != null) return Authentication.Account.Name;
            return File.Exists(Store.CredentialPath) ? "Oturumu tamamla" : "Hesabını bağla";
        }
    }
    public bool MicrosoftAccountConnected { get { return Authentication.Identity != null; } }
    public string AccountSubtitle {
        get {
            if (!MicrosoftAccountConnected) return "Microsoft hesabı";
            return Authentication.Account == null ? "Microsoft hesabı bağlı" : "Minecraft · " + Authentication.Account.Name;
        }
    }
    /// <summary>
    /// Only a trailing dev, alpha or beta suffix with a number is rewritten: "2.1.0-beta.3" becomes
    /// "2.1.0 · 3". Other versions pass through unchanged, and null becomes an empty string.
    /// </summary>
    public static string DisplayVersion(string value) {
        return System.Text.RegularExpressions.Regex.Replace(value ?? "",
            @"-(?:dev|alpha|beta)\.(\d+)$", " · $1");
    }
    /// <summary>
    /// Wraps every user action: it sets Busy, runs the action on the thread pool, reports failures
    /// and always releases the gate.
    /// </summary>
    private async Task Work(Func<CancellationToken, Task> action) {
        // WaitAsync(0) returns false immediately when another action holds the gate. The call then
        // completes without running the action or reporting anything.
        if (!await operation.WaitAsync(0).ConfigureAwait(false)) return;
        Busy = true; Notify();
        try {
            await Task.Run(async () => {
                try { await action(lifetime.Token).ConfigureAwait(false); }
                finally {
                    // Runs even when the action failed or was cancelled, so PackInfo always
                    // reflects the files on disk after an operation.
                    try { installedPack = new InstalledPackInfo(Updates.CurrentManifest(), false); }
                    catch { installedPack = new InstalledPackInfo(null, true); }
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { Report("İşlem iptal edildi; mevcut dosyaların korundu.", 0); }
        catch (Exception ex) {
            var setup = ex as AccountSetupError;
            // Keeps the setup help text so the account screen can show it alongside the message.
            if (setup != null) AccountHelpDetail = setup.Help;
            // Only UserError text reaches the user. Any other exception gets a generic message,
            // and its type name is logged.
            string text = ex is UserError ? ex.Message : "İşlem tamamlanamadı. Ayrıntılar kayıtlar bölümünde.";
            Log.Write(text + " [" + ex.GetType().Name + "]"); Report(text, 0);
        }
        finally { Busy = false; operation.Release(); Notify(); }
    }
    public bool MicrosoftConfigured { get { return ObdeDex.Authentication.ValidClientId(Config.MicrosoftClientId); } }
    /// <summary>
    /// Reads validation.downloadOnly from the manifest payload. It is false when the pack is null
    /// or the flag is absent.
    /// </summary>
    public static bool DownloadOnly(PackManifest pack) {
        return pack != null && Json.Bool(Json.Map(Json.Object(pack.Payload), "validation"), "downloadOnly", false);
    }
    /// <summary>
    /// An empty string means nothing blocks playing. A missing client ID is checked before the
    /// download-only flag.
    /// </summary>
    public string PlayUnavailableReason {
        get {
            if (!MicrosoftConfigured)
                return "Microsoft girişi için ilk uygulama kaydı tamamlanmalı. MICROSOFT-GIRIS-KURULUMU.md dosyasını izle.";
            if (PackInfo.DownloadOnly) return DownloadOnlyNotice;
            return "";
        }
    }
    /// <summary>
    /// The server can supply a client ID, which is applied only if valid. It can also force the
    /// release channel, but it never moves the default away from release.
    /// </summary>
    private async Task RefreshMicrosoftConfiguration(CancellationToken token) {
        if (!Config.HasApi) return;
        try {
            var response = await web.ObjectAsync(Config.Endpoint("api/v1/launcher-config"), token).ConfigureAwait(false);
            var id = Json.Str(response, "MicrosoftClientId", "");
            if (ObdeDex.Authentication.ValidClientId(id)) Config.MicrosoftClientId = id;
            if (Json.Str(response, "ReleaseChannel", "") == "release") Config.DefaultChannel = "release";
        }
        catch (OperationCanceledException) { throw; }
        catch { Log.Write("Hesap uygulama kaydı sunucudan alınamadı; mevcut bağlantı ayarı korunuyor."); }
    }
    /// <summary>
    /// Interactive sign-in. It refuses with the unavailable reason when no valid client ID is
    /// configured.
    /// </summary>
    private async Task<GameAccount> SignInCore(CancellationToken token) {
        if (!MicrosoftConfigured) throw new UserError(PlayUnavailableReason);
        AccountHelpDetail = null;
        Report("Windows kutusundan Microsoft hesabını seç…", 0);
        GameAccount account = await Authentication.SignInAsync(token).ConfigureAwait(false);
        AccountHelpDetail = null;
        Report("Microsoft ve Minecraft hesabın doğrulandı.", 0);
        return account;
    }
    /// <summary>
    /// Silent validation of the saved account. A null result becomes AccountRequired, which
    /// ConnectAndCheck treats as a cue to sign in interactively and which PlayAsync lets surface.
    /// </summary>
    private async Task<GameAccount> EnsureAccountCore(CancellationToken token) {
        AccountHelpDetail = null;
        Report("Kayıtlı hesap doğrulanıyor…", 0);
        GameAccount account = await Authentication.EnsureAsync(token).ConfigureAwait(false);
        if (account == null) throw new AccountRequired();
        AccountHelpDetail = null;
        return account;
    }
    public Task InitializeAsync() {
        return Work(async token => {
            // Recover returning false means the game is running. Startup continues, and updates
            // are staged separately.
            if (!Updates.Recover()) Report("Oyun çalışıyor; güncellemeler ayrı alanda hazırlanacak.", 0);
            LoadCurrentTheme();
            await RefreshMicrosoftConfiguration(token).ConfigureAwait(false);
            await ConnectAndCheck(token, false).ConfigureAwait(false);
        });
    }
    /// <summary>
    /// In the non-interactive path it tries the saved account first and opens interactive sign-in
    /// only when there is none. Account errors are rethrown only if no Microsoft identity is
    /// connected; otherwise the update check still runs.
    /// </summary>
    private async Task ConnectAndCheck(CancellationToken token, bool interactive) {
        string warning = null;
        if (MicrosoftConfigured) {
            try {
                bool signIn = interactive;
                if (!signIn) {
                    try {
                        await EnsureAccountCore(token).ConfigureAwait(false);
                    }
                    catch (AccountRequired) {
                        signIn = true;
                    }
                }
                if (signIn) await SignInCore(token).ConfigureAwait(false);
            }
            catch (UserError error) {
                var setup = error as AccountSetupError;
                if (setup != null) AccountHelpDetail = setup.Help;
                // Interactive login may be cancelled or unavailable after
                // a click. Prefer the account message and keep update checks
                // available, with context preserved in Logs.
                if (!MicrosoftAccountConnected) throw;
                warning = error.Message; Log.Write(warning);
            }
        }
        // The warning is reported after CheckCore because CheckCore's own progress reports would
        // otherwise overwrite it.
        await CheckCore(token).ConfigureAwait(false);
        // Reuses the current Progress so the warning does not reset the bar.
        if (warning != null) Report(warning, Progress);
        else if (!MicrosoftConfigured) Report(PlayUnavailableReason, Progress);
    }
    public Task SignInAsync() {
        return Work(async token => {
            // Account changes are refused while any game runs, including one found only by the
            // guard.
            if (GameRunning) throw new UserError("Hesabı değiştirmeden önce oyunu kapat.");
            await RefreshMicrosoftConfiguration(token).ConfigureAwait(false);
            await ConnectAndCheck(token, true).ConfigureAwait(false);
        });
    }
    /// <summary>
    /// Runs synchronously on the caller's thread rather than through Work, so it checks Busy
    /// itself.
    /// </summary>
    public void SignOut() {
        if (Busy || GameRunning) throw new UserError("Hesaptan çıkmadan önce oyunu ve işlemleri kapat.");
        Authentication.SignOut();
        AccountHelpDetail = null;
        Message = "Hesap bu cihazdan kaldırıldı.";
        Notify();
    }
    public Task CheckAsync() { return Work(CheckCore); }
    /// <summary>
    /// Calling this again is a no-op. The loop waits 5 seconds between polls, logs a failure only
    /// once per run of consecutive failures, and ends on cancellation.
    /// </summary>
    public void StartBackgroundUpdates() {
        if (backgroundUpdates != null) return;
        backgroundUpdates = Task.Run(async () => {
            bool failing = false;
            while (!lifetime.IsCancellationRequested) {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(5), lifetime.Token).ConfigureAwait(false);
                    await CheckPublishedUpdateAsync().ConfigureAwait(false);
                    failing = false;
                }
                catch (OperationCanceledException) { break; }
                catch {
                    if (!failing) Log.Write("Otomatik yayın kontrolü bağlantı bekliyor; yeniden denenecek.");
                    failing = true;
                }
            }
        });
    }
    /// <summary>
    /// Returns early when busy, which saves the network request that Work would otherwise discard.
    /// </summary>
    public async Task CheckPublishedUpdateAsync() {
        if (!Settings.BackgroundUpdates || !Config.HasApi || Busy) return;
        await RefreshMicrosoftConfiguration(lifetime.Token).ConfigureAwait(false);
        // When the deployment forces release but the local channel differs, the full check
        // performs the switch.
        if (Config.DefaultChannel == "release" && Settings.Channel != "release") {
            await CheckAsync().ConfigureAwait(false);
            return;
        }
        string channel = Settings.Channel;
        var remote = await web.ObjectAsync(Config.Endpoint("api/v1/channels/" + channel),
            lifetime.Token).ConfigureAwait(false);
        // The key changes whenever the server publishes a manifest with a different hash, for
        // example "release:" followed by a new hash.
        string releaseKey = channel + ":" + Json.Str(remote, "manifestSha256", "");
        // SaveSettings may have replaced Settings during the request. A response for the old
        // channel is then dropped.
        if (channel != Settings.Channel) return;
        // A full check runs on a new release key, an applicable pending update, no previous check,
        // or a check at least 5 minutes old. Example: same key, nothing pending, last check 2
        // minutes ago and news 40 seconds old leads to a community refresh only.
        if (releaseKey != observedRelease || (Updates.HasPending && !GameRunning)
            || !LastCheckUtc.HasValue || DateTime.UtcNow - LastCheckUtc.Value >= TimeSpan.FromMinutes(5))
            await CheckAsync().ConfigureAwait(false);
        else if (DateTime.UtcNow - lastCommunityUtc >= TimeSpan.FromSeconds(30)) await Work(RefreshCommunity).ConfigureAwait(false);
    }
    /// <summary>
    /// The order is: configuration, optional channel switch, news, channel lookup, envelope
    /// verification, theme, staging, apply. Any throw stops the sequence and leaves the installed
    /// files as they were.
    /// </summary>
    private async Task CheckCore(CancellationToken token) {
        await RefreshMicrosoftConfiguration(token).ConfigureAwait(false);
        if (Config.DefaultChannel == "release" && Settings.Channel != "release") {
            // Resetting observedRelease and LastCheckUtc makes the next background poll run a full
            // check on the new channel.
            Settings.Channel = "release"; Store.Save(Settings); observedRelease = null; LastCheckUtc = null;
            Log.Write("Tek Release yayınına geçildi; mevcut dosyalar korunuyor.");
        }
        await RefreshCommunity(token).ConfigureAwait(false);
        if (!Config.HasApi) { UpdateStatus = "Paket kaynağı tanımlanmadı"; Report("Paket bağlantısı henüz hazırlanmadı.", 0); return; }
        Report("Güncellemeler kontrol ediliyor", 0);
        var channel = await web.ObjectAsync(Config.Endpoint("api/v1/channels/" + Settings.Channel), token).ConfigureAwait(false);
        // A missing "channel" field defaults to the requested channel, so only an explicit
        // mismatch is rejected.
        if (Json.Str(channel, "channel", Settings.Channel) != Settings.Channel) throw new UserError("Yanlış yayın kanalı yanıtı.");
        string url = Json.Str(channel, "manifestUrl", "");
        string manifestSha256 = Json.Str(channel, "manifestSha256", "");
        var envelope = await web.BytesAsync(url, token).ConfigureAwait(false);
        // The envelope is checked against the hash from the channel response. The channel inside
        // the signed manifest is then compared as well.
        PackManifest pack = PackManifest.VerifyEnvelope(envelope, Config, manifestSha256);
        if (pack.Channel != Settings.Channel) throw new UserError("Manifest seçilen kanalla eşleşmiyor.");
        TargetTheme = ReleaseTheme.FromPack(pack); UpdateStatus = "İndiriliyor · " + TargetTheme.Title + " · " + DisplayVersion(pack.Version);
        Report(TargetTheme.Title + " · " + DisplayVersion(pack.Version) + " hazırlanıyor…", 0);
        // The theme is cached before staging, so the banner and logo can appear while files
        // download.
        await Updates.PrepareTheme(pack, token).ConfigureAwait(false); ThemeBannerPath = Updates.CachedTheme(pack, "banner.png"); ThemeLogoPath = Updates.CachedTheme(pack, "logo.png"); Notify();
        Report("Paket dosyaları doğrulanıyor…", 0);
        await Updates.StageAsync(pack, Report, token).ConfigureAwait(false);
        // These are recorded after staging succeeds but before Apply, so a deferred apply still
        // counts as observed by the background poll.
        LastCheckUtc = DateTime.UtcNow; observedRelease = Settings.Channel + ":" + manifestSha256;
        Report("Hazırlanan güncelleme uygulanıyor…", 1);
        // Apply returning false means the update stays pending until the game closes.
        if (Updates.Apply(pack)) {
            bool download = DownloadOnly(pack);
            UpdateStatus = (download ? "İndirme denemesi · " : "Paket güncel · ") + DisplayVersion(pack.Version);
            Report(download ? "Deneme dosyaları indirildi. Bu sürüm oyun açmak için yayımlanmadı."
                : (!MicrosoftConfigured ? "Paket indirildi. Oyna için Microsoft girişinin ilk kurulumu eksik."
                : (Authentication.Account == null
                    ? (File.Exists(Store.CredentialPath) ? "Paket indirildi. Microsoft hesabın kayıtlı; Oyna ile Minecraft erişimi doğrulanacak." : "Paket indirildi. Oynamak için Microsoft hesabını bağla.")
                    : "Paket hazır. Oyna ile katılabilirsin.")), 1);
        } else { UpdateStatus = "Hazır · oyun kapanınca uygulanacak"; Report("Güncelleme indirildi. Oyun kapanınca uygulanacak.", 1); }
    }
    /// <summary>
    /// Starts the server-status request without awaiting it. The stamp is taken before fetching, so
    /// even a failed refresh throttles the next poll.
    /// </summary>
    private async Task RefreshCommunity(CancellationToken token) {
        ScheduleServerStatus();
        lastCommunityUtc = DateTime.UtcNow;
        try {
            var page = Config.HasApi
                ? await web.ObjectAsync(Config.Endpoint("api/v1/news?limit=6"), token).ConfigureAwait(false)
                : content.Public(null);
            var items = new List<NewsItem>();
            // At most six items are considered. An item is kept only if publishedAt parses as UTC
            // and is not in the future, and expiresAt is absent, unparseable or still ahead.
            foreach (object raw in Json.List(page, "items").Take(6)) {
                var item = Json.Map(raw);
                DateTime published, expires;
                if (DateTime.TryParse(Json.Str(item, "publishedAt", ""), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out published) &&
                    published <= DateTime.UtcNow &&
                    (!DateTime.TryParse(Json.Str(item, "expiresAt", ""), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out expires) ||
                     expires > DateTime.UtcNow)) {
                    string title = Json.Str(item, "title", "");
                    string body = Json.Str(item, "bodyMarkdown", "");
                    // The title is cut to 160 characters and the body to 3000.
                    items.Add(new NewsItem {
                        Title = title.Length > 160 ? title.Substring(0, 160) : title,
                        Body = body.Length > 3000 ? body.Substring(0, 3000) : body,
                        Type = Json.Str(item, "type", ""), PublishedUtc = published });
                }
            }
            // The list is replaced as a whole, so readers never see a partial list. On failure the
            // previous list stays.
            News = items;
        }
        catch (OperationCanceledException) { throw; }
        catch { Log.Write("Duyurular yenilenemedi; son görülen içerik korunuyor."); }
        Notify();
    }
    private void ScheduleServerStatus() {
        if (!Config.HasApi) return;
        // Starts a new request only when none exists or the previous one has completed.
        lock (serverStatusGate) {
            if (serverCheck == null || serverCheck.IsCompleted) serverCheck = RefreshServerStatus();
        }
    }
    private async Task RefreshServerStatus() {
        try {
            // The server ID is escaped so that it forms a single path segment.
            var status = await web.ObjectAsync(Config.Endpoint("api/v1/servers/" + Uri.EscapeDataString(Config.ServerId) + "/status"),
                lifetime.Token).ConfigureAwait(false);
            var value = GameServerStatus.FromData(status);
            ServerName = value.Name; ServerState = value.State; ServerStatus = value.Line; Notify();
        }
        catch (OperationCanceledException) { }
        catch { ServerState = "unknown"; ServerStatus = "Duruma ulaşılamıyor"; Notify(); }
    }
    public Task PlayAsync() {
        return Work(async token => {
            if (GameRunning) throw new UserError("Minecraft zaten çalışıyor.");
            // Imports a pending in-game profile request before memory is recommended from it.
            ImportPerformanceRequest();
            if (Settings.RecommendedMemory && !string.IsNullOrEmpty(Settings.GraphicsProfile)) {
                Settings.MemoryMb = PerformanceProfiles.RecommendMb(Settings.GraphicsProfile, PerformanceProfiles.PhysicalMb());
                Store.Save(Settings);
            }
            if (!MicrosoftConfigured) throw new UserError(PlayUnavailableReason);
            GameAccount account = await EnsureAccountCore(token).ConfigureAwait(false);
            // With an API, the latest pack is staged and applied right before launch.
            if (Config.HasApi) await CheckCore(token).ConfigureAwait(false);
            // A pending update that still cannot apply blocks launch rather than starting with old
            // files.
            if (Updates.HasPending && !Updates.Apply(Updates.Pending())) throw new UserError("Güncelleme için oyunun kapanması bekleniyor.");
            if (!Updates.Recover()) throw new UserError("Oyun klasörü başka bir işlem tarafından kullanılıyor.");
            // A null gate means another holder owns the game folder.
            gameGate = Updates.Guard.Acquire();
            if (gameGate == null) throw new UserError("Oyun klasörü kullanımda.");
            // Becomes true only after Start returns, which tells the failure path whether a
            // process may be alive.
            bool started = false;
            try {
                PackManifest pack = Updates.CurrentManifest();
                if (pack == null) throw new UserError("Henüz bir modpack yüklenmedi. Paket bağlantısını tamamla.");
                if (DownloadOnly(pack)) throw new UserError(DownloadOnlyNotice);
                // Hold a lease on mods/ for the whole play session.
                modLease = ModIntegrity.Acquire(Settings.GameDirectory, pack);
                var plan = Updates.Plan(pack);
                // Any missing download or locally changed managed file blocks launch.
                if (plan.Conflicts.Count > 0 || plan.Downloads.Count > 0) throw new UserError("Oyun dosyalarının doğrulanması gerekiyor. Önce paket kontrolünü çalıştır.");
                GamePreferences.Apply(Settings.GameDirectory, Settings.Language);
                PerformanceProfiles.Apply(Settings, Store, gameGate, s => Log.Write(s));
                // Publish the selected preset before the game can read state so an immediate F3 cannot hit a stale file.
                PerformanceProfiles.WriteGameState(Settings);
                PreparedGame prepared = await installer.PrepareAsync(Settings, pack, Report, token).ConfigureAwait(false);
                prepared.JvmArguments.Add("-Dobdedex.graphics.profiles=true");
                // The callback re-checks for extra mods and for changes to pack files after the
                // game has opened. It throws a UserError for either.
                admissionBridge = new GameAdmissionBridge(
                    Store, Config, web, Authentication, account, pack, () => {
                        if (ModIntegrity.ExtraMods(Settings.GameDirectory, pack).Count > 0)
                            throw new UserError("Oyun açıldıktan sonra izinsiz mod bulundu.");
                        var planAfterOpen = Updates.Plan(pack);
                        if (planAfterOpen.Downloads.Count > 0 || planAfterOpen.Conflicts.Count > 0)
                            throw new UserError("Açık oyunun paket dosyaları değişmiş.");
                    }, Log);
                prepared.Variables["obdedex_bridge_file"] = admissionBridge.Path;
                // The JVM argument refers to the bridge path through the variable set just above.
                prepared.JvmArguments.Add("-Dobdedex.bridge.file=${obdedex_bridge_file}");
                var process = new Process { StartInfo = ProcessRunner.Info(prepared.Java, prepared.Arguments(account, Settings.MemoryMb), prepared.Root) };
                // Each non-null output and error line from the game is written to the log.
                process.OutputDataReceived += (s, args) => { if (args.Data != null) Log.Write(args.Data); };
                process.ErrorDataReceived += (s, args) => { if (args.Data != null) Log.Write(args.Data); };
                // Mark before Start: a crash or hard kill can leave a live
                // Java tree but no wait-capable handle for this launcher.
                Updates.Guard.MarkStarting();
                try {
                    process.Start(); started = true;
                    Updates.Guard.MarkRunning(process);
                }
                catch {
                    // A kill is attempted only if Start succeeded but MarkRunning threw. The guard
                    // is then marked stopped, and the exception reaches the outer catch, which
                    // releases the session resources.
                    if (started) { try { process.Kill(); process.WaitForExit(5000); } catch { } }
                    Updates.Guard.MarkStopped(); throw;
                }
                game = process; process.BeginOutputReadLine(); process.BeginErrorReadLine();
                Report("Minecraft çalışıyor. İyi oyunlar!", 1); Log.Write("Minecraft başlatıldı. Oyun kapanana kadar paket kilitli.");
                // From here the watcher owns the process, bridge, lease and gate. Work returns
                // while the game keeps running, so Busy clears.
                gameExit = Task.Run(() => {
                    int exit = -1;
                    try {
                        process.WaitForExit();
                        exit = process.ExitCode;
                        // Lock-file removal is intentionally launcher-only: it
                        // waited on the handle we kept open, so only this actual
                        // game exit (or a later stale lock) may clear it.
                        Updates.Guard.MarkStopped();
                    }
                    catch (Exception ex) { Log.Write("Oyun kapanışı kontrol edilemedi [" + ex.GetType().Name + "]"); }
                    finally {
                        process.Dispose();
                        // Each field is read into a local and cleared before disposal, so a later
                        // Dispose of the controller finds null.
                        var bridgeToClose = admissionBridge; admissionBridge = null; if (bridgeToClose != null) bridgeToClose.Dispose();
                        var leaseToClose = modLease; modLease = null; if (leaseToClose != null) leaseToClose.Dispose();
                        var gateToClose = gameGate; gameGate = null; if (gateToClose != null) gateToClose.Dispose();
                        // game is cleared last, so GameRunning stays true until every session
                        // resource is released.
                        game = null;
                    }
                    Log.Write("Minecraft kapandı · çıkış kodu " + exit);
                    // exit stays -1 if waiting failed, which produces the unexpected-exit message.
                    Report(exit == 0 ? "Bir sonraki macerada görüşürüz." : "Minecraft beklenmedik biçimde kapandı. Kayıtlar bölümüne bak.", 0);
                });
            }
            catch {
                // Before game ownership transfers to gameExit these resources
                // are still ours to release.
                var bridgeToClose = admissionBridge; admissionBridge = null; if (bridgeToClose != null) bridgeToClose.Dispose();
                var leaseToClose = modLease; modLease = null; if (leaseToClose != null) leaseToClose.Dispose();
                var gateToClose = gameGate; gameGate = null; if (gateToClose != null) gateToClose.Dispose();
                throw;
            }
        });
    }
    /// <summary>
    /// Read-only check: it compares files with the installed manifest and downloads nothing.
    /// </summary>
    public Task VerifyAsync() {
        return Work(token => {
            PackManifest pack = Updates.CurrentManifest();
            if (pack == null) throw new UserError("Henüz doğrulanacak paket yok.");
            UpdatePlan plan = Updates.Plan(pack);
            if (plan.Conflicts.Count > 0 || plan.Downloads.Count > 0) throw new UserError("Farklı veya eksik dosya bulundu. Güncellemeleri kontrol et; kişisel değişiklikler korunuyor.");
            Report("Yönetilen dosyaların tamamı doğrulandı.", 1);
            return Task.FromResult(0);
        });
    }
    /// <summary>
    /// Reads theme data from the installed manifest, and clears all three values when no pack is
    /// installed.
    /// </summary>
    private void LoadCurrentTheme() {
        PackManifest pack = Updates.CurrentManifest();
        TargetTheme = pack == null ? null : ReleaseTheme.FromPack(pack);
        ThemeBannerPath = pack == null ? null : Updates.CachedTheme(pack, "banner.png");
        ThemeLogoPath = pack == null ? null : Updates.CachedTheme(pack, "logo.png");
        Notify();
    }
    public Task RollbackAsync() {
        return Work(token => {
            // Rollback returning false means the game is running.
            if (!Updates.Rollback()) throw new UserError("Geri dönüş için Minecraft'ı kapat.");
            LoadCurrentTheme();
            UpdateStatus = "Önceki paket geri yüklendi"; Report("Önceki paket dosyalarına dönüldü. Dünyalar değiştirilmedi.", 1);
            return Task.FromResult(0);
        });
    }
    /// <summary>
    /// Validates the new settings before changing anything. It clears any pending performance
    /// request and always builds a new UpdateEngine for the directory.
    /// </summary>
    public void SaveSettings(Settings settings) {
        if (Busy || GameRunning) throw new UserError("Ayarları kaydetmeden önce oyunun ve işlemlerin bitmesini bekle.");
        settings.Validate();
        PerformanceProfiles.ClearRequest(settings.GameDirectory);
        // Compares full paths ignoring case, so different spellings of the same folder do not
        // count as a change.
        bool directoryChanged = !string.Equals(Updates.Guard.Root, Path.GetFullPath(settings.GameDirectory), System.StringComparison.OrdinalIgnoreCase);
        Store.Save(settings); Settings = settings; Updates = new UpdateEngine(settings.GameDirectory, web, sources, Log);
        // A new directory discards cached pack and release tracking, so the next poll runs a full
        // check.
        if (directoryChanged) { installedPack = new InstalledPackInfo(null, false); observedRelease = null; LastCheckUtc = null; TargetTheme = null; ThemeBannerPath = null; ThemeLogoPath = null; }
        Message = "Ayarların kaydedildi."; Log.Write("Launcher ayarları kaydedildi."); Notify();
    }
    /// <summary>
    /// Skipped while a game runs. The settings are copied through a JSON round trip, so the live
    /// Settings object is only replaced after the save.
    /// </summary>
    public void ImportPerformanceRequest() {
        if (GameRunning) return;
        string raw = PerformanceProfiles.ReadRequest(Settings.GameDirectory);
        if (raw == null) return;
        var updated = Json.Read<Settings>(Json.Write(Settings));
        updated.GraphicsProfile = Json.Str(Json.Object(raw), "profile", "");
        updated.RecommendedMemory = true;
        updated.MemoryMb = PerformanceProfiles.RecommendMb(updated.GraphicsProfile, PerformanceProfiles.PhysicalMb());
        // The request is acknowledged only after the updated settings are saved.
        Store.Save(updated); Settings = updated; PerformanceProfiles.Acknowledge(updated.GameDirectory, raw); Notify();
    }
    /// <summary>
    /// Allowed while the game runs. The game picks the language up on its next start.
    /// </summary>
    public void SetLanguage(string language) {
        if (Busy) throw new UserError("Dil değiştirmeden önce işlemin bitmesini bekle.");
        var updated = Json.Read<Settings>(Json.Write(Settings));
        updated.Language = language; Store.Save(updated); Settings = updated;
        Message = GameRunning ? "Dil kaydedildi; oyunda sonraki açılışta uygulanacak." : "Dil kaydedildi."; Notify();
    }
    /// <summary>
    /// Cancels lifetime first, which signals the background loop, in-flight actions and status
    /// requests before the web client is disposed.
    /// </summary>
    public void Dispose() {
        lifetime.Cancel();
        var bridge = admissionBridge; admissionBridge = null; if (bridge != null) bridge.Dispose();
        var gate = gameGate; gameGate = null; if (gate != null) gate.Dispose();
        web.Dispose();
    }
}
}
