/*
 * Wraps one HttpClient for the launcher's HTTPS traffic. Every request passes Https validation.
 * Send then follows up to five GET redirects itself, drops the bearer token when a hop leaves the
 * origin, turns failures into HttpFailure with a mapped sign-in code, and handles one
 * download-confirmation HTML page. The byte, object and post readers go through SmallBody, which
 * caps replies at 8 MiB, under linked 40 or 45 second deadlines. CurseAsync calls the mod API
 * directly with a key, and DownloadAsync streams to a unique .part file, checks it, swaps it into
 * place and retries up to three times.
 */
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace ObdeDex {
public sealed class Web : IDisposable {
    readonly HttpClient client;
    /// <summary>
    /// A handler is built only when none is passed: redirects and cookies are off and gzip/deflate
    /// is decoded. A passed handler is used as given, so trust is then ignored.
    /// </summary>
    public Web(HttpMessageHandler handler = null,Deployment trust=null){
        if(handler==null){
            HttpClientHandler h=new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=
                System.Net.DecompressionMethods.GZip|System.Net.DecompressionMethods.Deflate,UseCookies=false};
            // Pinning applies only when trust names a certificate hash, which after lowercasing
            // must be exactly 64 hex digits.
            if(trust!=null&&!string.IsNullOrEmpty(trust.ServerCertificateSha256)){
                Uri origin=Https(trust.ApiBaseUrl);string pin=trust.ServerCertificateSha256.ToLowerInvariant();
                if(!Regex.IsMatch(pin,"^[a-f0-9]{64}$"))throw new UserError("Sunucu sertifika kimliği geçersiz.");
                h.ServerCertificateCustomValidationCallback=delegate(HttpRequestMessage request,X509Certificate2 certificate,X509Chain chain,SslPolicyErrors errors){
                    if(certificate==null)return false;
                    // For the exact scheme, host and port of ApiBaseUrl, chain errors are ignored.
                    // The certificate passes only if Atomic.HashBytes of its raw bytes equals the
                    // pin and the current UTC time is inside its validity window. Every other host
                    // still needs SslPolicyErrors.None.
                    if(request.RequestUri.Scheme==origin.Scheme&&request.RequestUri.Host==origin.Host&&
                        request.RequestUri.Port==origin.Port)
                        return Atomic.HashBytes(certificate.RawData)==pin&&certificate.NotBefore.ToUniversalTime()<=DateTime.UtcNow&&
                            certificate.NotAfter.ToUniversalTime()>DateTime.UtcNow;
                    return errors==SslPolicyErrors.None;
                };
            }
            handler=h;
        }
        // Timeout is infinite because the public methods set their own deadlines through linked
        // CancellationTokenSource objects.
        client=new HttpClient(handler);client.Timeout=System.Threading.Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObdeDexLauncher/"+Program.Version);
    }
    public static Uri Https(string url){
        Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||
            !string.IsNullOrEmpty(u.Fragment))throw new UserError("Yalnız güvenli HTTPS bağlantısı kullanılabilir.");
        return u;
    }
    /// <summary>
    /// Returns a successful response whose body is still unread, and the caller must dispose it;
    /// every other response is disposed here before this throws or loops.
    /// </summary>
    async Task<HttpResponseMessage> Send(HttpMethod method,string url,HttpContent content,string bearer,CancellationToken token){
        Uri uri=Https(url);
        // bootstrapId holds the id query value only for the drive.usercontent.google.com host and
        // turns on the confirmation step below; confirmed allows that step only once.
        string bootstrapId=uri.Host=="drive.usercontent.google.com"?HttpUtility.ParseQueryString(uri.Query)["id"]:null;bool confirmed=false;
        // Redirects and the confirmation hop share the same six passes (0 to 5) before the final
        // UserError.
        for(int redirects=0;redirects<=5;redirects++){
            using(HttpRequestMessage req=new HttpRequestMessage(method,uri)){req.Content=content;
                if(!string.IsNullOrEmpty(bearer))req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);
                HttpResponseMessage response=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
                int code=(int)response.StatusCode;
                // A 3xx is followed by hand after disposing it: only GET with a Location may
                // continue, and a relative Location is resolved against the current uri and
                // revalidated by Https.
                if(code>=300&&code<=399){Uri next=response.Headers.Location;response.Dispose();
                    if(method!=HttpMethod.Get||next==null)throw new UserError("Beklenmeyen yönlendirme reddedildi.");
                    Uri nextUri=Https(new Uri(uri,next).AbsoluteUri);
                    // Once a hop changes scheme, host or port, the bearer token is cleared for the
                    // rest of the chain, so it never reaches another origin.
                    if(uri.Host!=nextUri.Host||uri.Port!=nextUri.Port||uri.Scheme!=nextUri.Scheme)bearer=null;uri=nextUri;continue;
                }
                // error stays empty unless a known sign-in endpoint's body maps to a code. Body
                // read or parse failures are swallowed so the status still surfaces, but
                // cancellation is rethrown.
                if(!response.IsSuccessStatusCode){
                    string error="";
                    try{
                        // Only these exact OAuth error values from the consumers token endpoint
                        // are passed on; any other value leaves error empty.
                        if(method==HttpMethod.Post&&uri.AbsoluteUri=="https://login.microsoftonline.com/consumers/oauth2/v2.0/token"){
                            Dictionary<string,object> oauth=Json.Object(Encoding.UTF8.GetString(await SmallBody(response,token).ConfigureAwait(false)));
                            string oauthError=Json.Str(oauth,"error","");
                            switch(oauthError){
                                case "invalid_grant":
                                case "interaction_required":
                                case "login_required":
                                case "consent_required":
                                case "invalid_client":
                                case "unauthorized_client":
                                case "invalid_scope":error=oauthError;break;
                            }
                        }else if(code==403&&method==HttpMethod.Post&&uri.AbsoluteUri=="https://api.minecraftservices.com/launcher/login"){
                            Dictionary<string,object> minecraft=Json.Object(Encoding.UTF8.GetString(await SmallBody(response,token).ConfigureAwait(false)));
                            if(Json.Str(minecraft,"errorMessage","").IndexOf("Invalid app registration",StringComparison.OrdinalIgnoreCase)>=0)
                                error="minecraft_invalid_app_registration";
                        }
                    }catch(OperationCanceledException){throw;}catch{}finally{response.Dispose();}
                    throw new HttpFailure(code,error);
                }
                // For the drive host, an HTML reply is treated as a confirmation page.
                // GoogleDriveLinks.Confirmation builds the next URL from it and the id, and a
                // second HTML page throws.
                if(bootstrapId!=null&&response.Content.Headers.ContentType!=null&&response.Content.Headers.ContentType.MediaType=="text/html"){
                    string html=Encoding.UTF8.GetString(await SmallBody(response,token).ConfigureAwait(false));response.Dispose();
                    if(confirmed)throw new UserError("Drive indirmeye izin vermedi. Paylaşım ayarını ve kotayı kontrol et.");
                    uri=Https(GoogleDriveLinks.Confirmation(html,bootstrapId));confirmed=true;continue;
                }
                return response;
            }
        }
        throw new UserError("Çok fazla yönlendirme.");
    }
    /// <summary>
    /// The 40 second deadline is linked to the caller's token, so either one cancels both the
    /// request and the body read.
    /// </summary>
    public async Task<byte[]> BytesAsync(string url,CancellationToken token,string bearer=null){
        using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token)){
            cts.CancelAfter(TimeSpan.FromSeconds(40));
            using(HttpResponseMessage response=await Send(HttpMethod.Get,url,null,bearer,cts.Token).ConfigureAwait(false))
                return await SmallBody(response,cts.Token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The 8 MiB (8388608 byte) limit is checked up front from Content-Length and again while
    /// reading, since the header may be absent. A chunked 9 MiB body fails once buffered bytes plus
    /// the next read pass the limit.
    /// </summary>
    async Task<byte[]> SmallBody(HttpResponseMessage response,CancellationToken token){
        if(response.Content.Headers.ContentLength>8*1048576)throw new UserError("Sunucu yanıtı çok büyük.");
        using(Stream stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using(MemoryStream ms=new MemoryStream()){byte[] b=new byte[32768];int n;
            while((n=await stream.ReadAsync(b,0,b.Length,token).ConfigureAwait(false))>0){
                if(ms.Length+n>8*1048576)throw new UserError("Sunucu yanıtı çok büyük.");
                ms.Write(b,0,n);
            }
            return ms.ToArray();
        }
    }
    public async Task<Dictionary<string,object>> ObjectAsync(string url,CancellationToken token,string bearer=null){
        return Json.Object(Encoding.UTF8.GetString(await BytesAsync(url,token,bearer).ConfigureAwait(false)));
    }
    public async Task<Dictionary<string,object>> PostAsync(string url,object body,CancellationToken token,bool form=false){
        using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token)){
            cts.CancelAfter(TimeSpan.FromSeconds(45));
            // With form=true, body must be a Dictionary<string,string> or the cast throws;
            // otherwise it is serialized as JSON.
            HttpContent content;if(!form)content=new StringContent(Json.Write(body),Encoding.UTF8,"application/json");else content=new FormUrlEncodedContent((Dictionary<string,string>)body);
            using(content)using(HttpResponseMessage response=await Send(HttpMethod.Post,url,content,null,cts.Token).ConfigureAwait(false))
                return Json.Object(Encoding.UTF8.GetString(await SmallBody(response,cts.Token).ConfigureAwait(false)));
        }
    }
    /// <summary>
    /// The reply body is discarded, but a failure status still throws from Send; the only deadline
    /// is the caller's token.
    /// </summary>
    public async Task PostNoContentAsync(string url,object body,CancellationToken token){
        using(HttpResponseMessage response=await Send(HttpMethod.Post,url,new StringContent(Json.Write(body),Encoding.UTF8,"application/json"),null,token).ConfigureAwait(false)){}
    }
    public async Task<Dictionary<string,object>> CurseAsync(string path,object body,string apiKey,CancellationToken token){
        // The path is appended to a fixed host, so it must start with /v1/ and contain no "..". A
        // blank key is refused.
        if(string.IsNullOrWhiteSpace(apiKey)||!path.StartsWith("/v1/")||path.Contains(".."))throw new UserError("CurseForge API anahtarı veya istek yolu eksik.");
        using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token)){
            cts.CancelAfter(TimeSpan.FromSeconds(40));
            HttpMethod method=body==null?HttpMethod.Get:HttpMethod.Post;
            using(HttpRequestMessage req=new HttpRequestMessage(method,"https://api.curseforge.com"+path)){
                req.Headers.Add("x-api-key",apiKey);if(body!=null)req.Content=new StringContent(Json.Write(body),Encoding.UTF8,"application/json");
                // This request goes straight to client, so a 3xx is not followed and, like any
                // failure, throws UserError with the status code instead of HttpFailure.
                using(HttpResponseMessage response=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cts.Token).ConfigureAwait(false)){
                    if(!response.IsSuccessStatusCode)throw new UserError("CurseForge kaynağı doğrulanamadı (HTTP "+(int)response.StatusCode+").");
                    return Json.Object(Encoding.UTF8.GetString(await SmallBody(response,cts.Token).ConfigureAwait(false)));
                }
            }
        }
    }
    /// <summary>
    /// progress gets bytes written so far and expectedSize, which is negative when the size is
    /// unknown; progress may be null.
    /// </summary>
    public async Task DownloadAsync(string url,string destination,long expectedSize,string algorithm,string expectedHash,Action<long,long> progress,CancellationToken token){
        Https(url);SafePath.Check(destination);if(string.IsNullOrWhiteSpace(expectedHash))throw new UserError("İndirmenin doğrulama özeti eksik.");
        // The download is skipped when the existing file already matches. Its size is compared
        // only when expectedSize is not negative, and its hash is compared with the lowercased
        // expected value.
        if(File.Exists(destination)&&(expectedSize<0||new FileInfo(destination).Length==expectedSize)&&
            Atomic.Hash(destination,algorithm)==expectedHash.ToLowerInvariant())return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        for(int attempt=0;attempt<3;attempt++){
            // Each attempt gets a new GUID-named .part file beside the destination, so CreateNew
            // never meets a leftover and the real file is untouched until the hash passes.
            string temp=destination+"."+Guid.NewGuid().ToString("N")+".part";
            try{
                using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token)){
                    cts.CancelAfter(TimeSpan.FromMinutes(30));
                    using(HttpResponseMessage response=await Send(HttpMethod.Get,url,null,null,cts.Token).ConfigureAwait(false))
                    using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){
                        // A Content-Length that differs from a known expectedSize fails before any
                        // byte is written.
                        if(expectedSize>=0&&response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=expectedSize)
                            throw new UserError("Dosya boyutu beklenen değerle eşleşmiyor.");
                        byte[] b=new byte[65536];long total=0;int n;
                        while((n=await input.ReadAsync(b,0,b.Length,cts.Token).ConfigureAwait(false))>0){
                            // Aborts past 1 GiB (1073741824 bytes) in all cases, or past a known
                            // expectedSize: with expectedSize 1000, a 1001st byte ends the
                            // attempt.
                            total+=n;if(total>1024L*1048576||expectedSize>=0&&total>expectedSize)throw new UserError("Dosya beklenenden büyük.");
                            await output.WriteAsync(b,0,n,cts.Token).ConfigureAwait(false);
                            if(progress!=null)progress(total,expectedSize);
                        }
                        // A short stream fails here, and Flush(true) pushes the data to disk
                        // before the temp file is hashed.
                        if(expectedSize>=0&&total!=expectedSize)throw new UserError("İndirme eksik kaldı.");
                        output.Flush(true);
                    }
                }
                if(Atomic.Hash(temp,algorithm)!=expectedHash.ToLowerInvariant())
                    throw new UserError("Dosya özeti eşleşmedi. Geçerli oyun dosyaları korundu.");
                // File.Replace needs an existing destination, so File.Move handles the first
                // install.
                if(File.Exists(destination))File.Replace(temp,destination,null);else File.Move(temp,destination);
                return;
            }catch(OperationCanceledException){throw;}
            catch(Exception){if(attempt==2)throw;}
            finally{if(File.Exists(temp))File.Delete(temp);}
            // Waits 400 ms before the second attempt and 800 ms before the third, still honoring
            // the caller's token.
            await Task.Delay(400*(attempt+1),token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// HttpClient created with a handler owns it by default, so the handler is disposed too.
    /// </summary>
    public void Dispose(){client.Dispose();}
}
}
