/*
 * The Microsoft account behind the launcher. A grant comes from the account broker, interactively
 * or silently for the saved account, or from a saved refresh token. Complete verifies the grant's
 * ID token, trades the Microsoft token for Xbox Live, XSTS and Minecraft tokens, reads the Minecraft
 * profile and saves the account, protected for the current Windows user, so the next start can
 * validate it silently.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks;
namespace ObdeDex {
public sealed class Authentication : IAccountSession {
 const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
 static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObdeDex.Account.v1");
 readonly Web web; readonly AppStore store; readonly AppLog log; readonly Deployment config; readonly MicrosoftIdentityVerifier verifier; IMicrosoftBroker broker;
 public Authentication(Web web, AppStore store, AppLog log, Deployment config, IMicrosoftBroker broker = null) { this.web = web; this.store = store; this.log = log; this.config = config; this.broker = broker; verifier = new MicrosoftIdentityVerifier(web); }
 /// <summary>
 /// Set by the window; every interactive broker call is parented to it.
 /// </summary>
 public IntPtr ParentWindow { get; set; }
 public GameAccount Account { get; private set; }
 public MicrosoftIdentity Identity { get; private set; }
 IMicrosoftBroker Broker { get { return broker ?? (broker = new WindowsMicrosoftBroker(store)); } }
 public static bool ValidClientId(string id) { Guid g; return Guid.TryParse(id, out g) && g != Guid.Empty; }
 /// <summary>
 /// Every character is compared, so the time taken does not tell where two secrets differ.
 /// </summary>
 public static bool FixedEquals(string a, string b) {
  if (a == null || b == null) return false;
  int diff = a.Length ^ b.Length;
  for (int i = 0; i < Math.Max(a.Length, b.Length); i++) diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
  return diff == 0;
 }
 public async Task<GameAccount> SignInAsync(CancellationToken token) {
  BrokerGrant grant = await Broker.AcquireAsync(config.MicrosoftClientId, null, true, ParentWindow, token).ConfigureAwait(false);
  return await Complete(grant.AccessToken, grant.IdToken, null, grant.AccountId, null, token).ConfigureAwait(false);
 }
 /// <summary>
 /// Null when no account is saved for this client id; the controller turns that into AccountRequired.
 /// </summary>
 public async Task<GameAccount> EnsureAsync(CancellationToken token) {
  if (Account != null && Account.ExpiresUtc > DateTime.UtcNow.AddMinutes(5)) return Account;
  LoginSecret saved = Load();
  if (saved == null || saved.ClientId != config.MicrosoftClientId) return null;
  if (saved.Provider == "broker" && !string.IsNullOrEmpty(saved.BrokerAccountId)) {
   BrokerGrant grant = await Broker.AcquireAsync(config.MicrosoftClientId, saved.BrokerAccountId, false, ParentWindow, token).ConfigureAwait(false);
   return await Complete(grant.AccessToken, grant.IdToken, saved, grant.AccountId, null, token).ConfigureAwait(false);
  }
  if (string.IsNullOrEmpty(saved.RefreshToken)) return null;
  Dictionary<string, object> reply;
  try { reply = await web.PostAsync(TokenUrl, new Dictionary<string, string> { { "client_id", config.MicrosoftClientId }, { "grant_type", "refresh_token" }, { "refresh_token", saved.RefreshToken }, { "scope", "XboxLive.signin offline_access" } }, token, true).ConfigureAwait(false); }
  catch (HttpFailure failure) when (new[] { "invalid_grant", "interaction_required", "login_required", "consent_required" }.Contains(failure.ErrorCode)) { throw new AccountRequired(); }
  return await Complete(Json.Str(reply, "access_token", ""), Json.Str(reply, "id_token", null), saved, null, Json.Str(reply, "refresh_token", saved.RefreshToken), token).ConfigureAwait(false);
 }
 async Task<GameAccount> Complete(string microsoftToken, string idToken, LoginSecret saved, string brokerAccountId, string refreshToken, CancellationToken token) {
  log.Secret(microsoftToken);
  MicrosoftIdentity identity = idToken != null ? await verifier.VerifyAsync(idToken, config.MicrosoftClientId, null, saved?.Microsoft?.Subject, token).ConfigureAwait(false) : saved?.Microsoft;
  var user = await web.PostAsync("https://user.auth.xboxlive.com/user/authenticate", new { Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftToken }, RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT" }, token).ConfigureAwait(false);
  var xsts = await web.PostAsync("https://xsts.auth.xboxlive.com/xsts/authorize", new { Properties = new { SandboxId = "RETAIL", UserTokens = new[] { Json.Str(user, "Token", "") } }, RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT" }, token).ConfigureAwait(false);
  var claims = Json.Map(Json.List(Json.Map(xsts, "DisplayClaims"), "xui").FirstOrDefault());
  Dictionary<string, object> login, profile;
  try { login = await web.PostAsync("https://api.minecraftservices.com/launcher/login", new { xtoken = "XBL3.0 x=" + Json.Str(claims, "uhs", "") + ";" + Json.Str(xsts, "Token", ""), platform = "PC_LAUNCHER" }, token).ConfigureAwait(false); }
  catch (HttpFailure failure) when (failure.ErrorCode == "minecraft_invalid_app_registration") { throw new UserError("Microsoft uygulama kaydı Minecraft için henüz izinli değil. Uygulama kimliğinin Minecraft erişimi onaylanmalı."); }
  string minecraftToken = Json.Str(login, "access_token", ""); log.Secret(minecraftToken);
  try { profile = await web.ObjectAsync("https://api.minecraftservices.com/minecraft/profile", token, minecraftToken).ConfigureAwait(false); }
  catch (HttpFailure failure) when (failure.StatusCode == 404) { profile = null; }
  if (profile == null || Json.Str(profile, "id", "") == "") throw new UserError("Bu Microsoft hesabında Minecraft: Java Edition yok.");
  var account = new GameAccount { Name = Json.Str(profile, "name", ""), Id = Json.Str(profile, "id", ""), AccessToken = minecraftToken, Xuid = Json.Str(claims, "xid", null), ClientId = config.MicrosoftClientId, ExpiresUtc = DateTime.UtcNow.AddSeconds(Json.Num(login, "expires_in", 3600)) };
  var secret = new LoginSecret { ClientId = config.MicrosoftClientId, Name = account.Name, Id = account.Id, Microsoft = identity, Provider = brokerAccountId == null ? null : "broker", BrokerAccountId = brokerAccountId, RefreshToken = refreshToken };
  Atomic.WriteBytes(store.CredentialPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(secret)), Entropy, DataProtectionScope.CurrentUser));
  Account = account; Identity = identity;
  return account;
 }
 /// <summary>
 /// A record that no longer unprotects for this user counts as none.
 /// </summary>
 LoginSecret Load() {
  SafePath.Check(store.CredentialPath); if (!File.Exists(store.CredentialPath)) return null;
  try { return Json.Read<LoginSecret>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(store.CredentialPath), Entropy, DataProtectionScope.CurrentUser))); }
  catch (CryptographicException) { return null; }
 }
 /// <summary>
 /// The local record goes first; a broker that cannot remove the account is logged, not thrown.
 /// </summary>
 public void SignOut() {
  LoginSecret saved = Load(); Account = null; Identity = null;
  if (File.Exists(store.CredentialPath)) File.Delete(store.CredentialPath);
  if (saved == null || string.IsNullOrEmpty(saved.BrokerAccountId)) return;
  try { Broker.RemoveAsync(config.MicrosoftClientId, saved.BrokerAccountId).GetAwaiter().GetResult(); }
  catch (Exception error) { log.Write("Windows hesabı kaldırılamadı [" + error.GetType().Name + "]"); }
 }
}
}
