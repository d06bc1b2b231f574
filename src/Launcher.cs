/*
 * Turns sign-in provider error codes into user-facing errors, one of which carries setup steps
 * built from the client ID, and fetches an entry ticket through three calls made one after
 * another. Ticket checks its inputs with AdmissionWire.Hash and posts a challenge request. It then
 * validates the returned challenge ID and server hash, and joins the session service with the
 * player's access token and that hash. Finally it posts the challenge ID to complete admission.
 * Any rejected value throws UserError before the next request is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Timers;
using Microsoft.Win32;

namespace ObdeDex {
public class UserError : Exception { public UserError(string message) : base(message) { } }
public sealed class AccountSetupError : UserError {
    public readonly string Help;
    public AccountSetupError(string clientId) : base("Windows hesap kaydı doğrulanamadı (0x80860003). Giriş yardımı düğmesindeki Microsoft uygulama ayarını kontrol et.") {
        // The client ID must parse as a non-empty GUID because it is inserted into the return
        // address in the help text. Otherwise a plain UserError is thrown, so no instance exists
        // with an unusable address.
        Guid g; if (!Guid.TryParse(clientId, out g) || g == Guid.Empty) throw new UserError("Microsoft uygulama kimliği geçersiz.");
        Help = "Hata: WAM 0x80860003. Bu kod tek başına kesin sebebi kanıtlamaz. Önce aynı uygulamanın Windows hesap dönüş kaydını doğrula.\r\n\r\n"
         + "1. Microsoft Entra'da mevcut ObdeDex Launcher uygulamasını aç.\r\n2. Sol menü: Authentication (Preview) / Kimlik doğrulama.\r\n"
         + "3. Mobile and desktop applications / Mobil ve masaüstü uygulamaları bölümüne şu dönüş adresini ekle:\r\n\r\n"
         + "ms-appx-web://microsoft.aad.brokerplugin/" + g + "\r\n\r\n"
         + "4. Kaydet. Önceki http://localhost adresini silme. Yeni uygulama veya client secret oluşturma.\r\n"
         + "5. Launcher'da tekrar hesabını bağla. Aynı hata sürerse 0x80860003 kodunu bildir; kayıt tek başına doğrulanmış sayılmaz.\r\n\r\n"
         + "Windows hesap hizmeti de aynı hataya neden olabilir. Hesap, token veya Windows önbelleğini kendiliğinden silme.";
    }
}
public static class AccountSetup {
    public static UserError ProviderError(string code, string clientId) {
        // Keeps only letters, digits and underscores, up to 64 characters, with null becoming
        // "unknown". For example, "WAM-error 7!" becomes "WAMerror7".
        string c = new string((code ?? "unknown").Where(x => char.IsLetterOrDigit(x) || x == '_').Take(64).ToArray());
        // Only this exact cleaned code gets the setup help; every other code gets the generic
        // message.
        if (c == "WAM_provider_error_2156265475") return new AccountSetupError(clientId);
        return new UserError("Windows Microsoft girişi tamamlanamadı (" + c + "). Bu hata tek başına uygulama ayarının yanlış olduğunu kanıtlamaz; hata koduyla yeniden kontrol edilmeli. Kayıtlı hesap korunuyor.");
    }
}
public static class AdmissionClient {
 public static async Task<Dictionary<string,object>> Ticket(Web web, Deployment config, GameAccount account, string releaseHash, string nonce, CancellationToken token) {
  AdmissionWire.Hash(releaseHash); AdmissionWire.Hash(nonce);
  Dictionary<string,object> ch = await web.PostAsync(config.Endpoint("api/v1/admission/challenge"), new {uuid=account.Id,username=account.Name,releaseHash,nonce,serverId=config.ServerId}, token, false).ConfigureAwait(false);
  string id = Json.Str(ch,"challengeId",""), hash = Json.Str(ch,"serverHash","");
  // The hash must be 1 to 40 lowercase hex characters before it is sent as serverId in the join
  // call.
  AdmissionWire.Hash(id); if(!Regex.IsMatch(hash,"^[a-f0-9]{1,40}$")) throw new UserError("Sunucunun Minecraft oturum isteği geçersiz.");
  // If the join throws, the completion request is never sent.
  await web.PostNoContentAsync("https://sessionserver.mojang.com/session/minecraft/join", new{accessToken=account.AccessToken,selectedProfile=account.Id,serverId=hash}, token).ConfigureAwait(false);
  return await web.PostAsync(config.Endpoint("api/v1/admission/complete"), new{challengeId=id}, token, false).ConfigureAwait(false);
 }
}
}
