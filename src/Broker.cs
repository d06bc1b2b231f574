/*
 * Gets consumer Microsoft account tokens for Xbox Live sign-in through MSAL and the Windows
 * broker, and removes signed-in accounts. Each public method first readies the runtime and native
 * dependencies, then calls a non-inlined core method. That core method holds a one-slot semaphore
 * while it uses the shared client application. The application is built once per client id, and
 * its token cache lives in a per-client file encrypted for the current user.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using System.Linq;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeDex;

/// <summary>
/// AccountId holds the home account identifier that later silent and remove calls match against
/// their accountId argument.
/// </summary>
public sealed class BrokerGrant
{
    public string AccessToken;
    public string IdToken;
    public string AccountId;
    public string Username;
}

/// <summary>
/// Small MSAL broker adapter that issues consumer-account grants through the Windows account broker.
/// </summary>
public sealed class WindowsMicrosoftBroker : IMicrosoftBroker
{
    private readonly AppStore store;
    /// <summary>
    /// Lets only one acquire or remove run at a time, so the cached application, its client id and
    /// the cache file are never used concurrently.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IPublicClientApplication application;
    private string applicationId;

    public WindowsMicrosoftBroker(AppStore store)
    {
        this.store = store;
        EmbeddedDependencies.Install();
    }

    public async Task<BrokerGrant> AcquireAsync(string clientId, string accountId, bool interactive,
                                                IntPtr window, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using (var web = new Web(null, null))
            await MicrosoftRuntime.PrepareAsync(store.Root, web, token).ConfigureAwait(false);
        EmbeddedDependencies.Native();
        return await AcquireCore(clientId, accountId, interactive, window, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps this body a separate method, so the JIT compiles it only when it is called, after
    /// AcquireAsync has set up the dependencies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<BrokerGrant> AcquireCore(string clientId, string accountId, bool interactive,
                                                IntPtr window, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            AuthenticationResult result;
            try
            {
                var app = App(clientId);
                if (interactive)
                {
                    // The broker dialog is parented to this handle, so a zero handle is rejected
                    // before MSAL is called.
                    if (window == IntPtr.Zero) throw new UserError("Windows hesap kutusu için başlatıcı penceresi hazır değil.");
                    result = await app.AcquireTokenInteractive(new[] { "XboxLive.signin", "email" })
                        .WithParentActivityOrWindow(window)
                        .WithPrompt(Prompt.SelectAccount)
                        .WithUseEmbeddedWebView(false)
                        .WithSystemWebViewOptions(new SystemWebViewOptions
                        {
                            OpenBrowserAsync = BlockBrowser
                        })
                        .ExecuteAsync(token).ConfigureAwait(false);
                }
                else
                {
                    // More than one match makes SingleOrDefault throw, and no match becomes
                    // AccountRequired.
                    var account = (await app.GetAccountsAsync().ConfigureAwait(false))
                        .SingleOrDefault(x => x.HomeAccountId.Identifier == accountId);
                    if (account == null) throw new AccountRequired();
                    result = await app.AcquireTokenSilent(new[] { "XboxLive.signin", "email" }, account)
                        .ExecuteAsync(token).ConfigureAwait(false);
                }
            }
            catch (MsalUiRequiredException)
            {
                // MsalUiRequiredException derives from MsalException, so this handler must stay
                // above the general one, or UI-required failures would become provider errors.
                throw new AccountRequired();
            }
            catch (MsalException ex)
            {
                // A user cancellation becomes an OperationCanceledException carrying the caller's
                // token, and every other code goes to ProviderError with the client id.
                if (ex.ErrorCode == "authentication_canceled" || ex.ErrorCode == "user_canceled")
                    throw new OperationCanceledException(token);
                throw AccountSetup.ProviderError(ex.ErrorCode, clientId);
            }
            return new BrokerGrant
            {
                AccessToken = result.AccessToken,
                IdToken = result.IdToken,
                AccountId = result.Account.HomeAccountId.Identifier,
                Username = result.Account.Username
            };
        }
        finally { gate.Release(); }
    }

    // If MSAL tries to open a browser, fail instead of launching one.
    public static Task BlockBrowser(Uri target)
    {
        throw new UserError("Windows hesap kutusu kullanılamıyor; tarayıcı otomatik açılmadı. Windows hesap hizmetini ve uygulama kaydını kontrol et.");
    }

    private IPublicClientApplication App(string clientId)
    {
        // Reuses the application only for the same client id, because the cache callbacks below
        // are bound to that id's file, and a different id replaces it.
        if (application != null && applicationId == clientId) return application;
        var builder = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority("https://login.microsoftonline.com/consumers", validateAuthority: true)
            .WithRedirectUri("http://localhost");
        var builderWithBroker = builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
        {
            ListOperatingSystemAccounts = true
        });
        var app = builderWithBroker.Build();
        string path = SafePath.Inside(store.Root, "wam-cache-" + clientId + ".dat");
        // Fixed extra entropy, so the file only unprotects with these same bytes under the current
        // user.
        byte[] entropy = Encoding.UTF8.GetBytes("ObdeDex.WamCache.v1");
        app.UserTokenCache.SetBeforeAccess(args => {
            SafePath.Check(path);
            // With no file the cache starts empty, and the true argument makes the file's contents
            // replace whatever is in memory.
            if (File.Exists(path))
                args.TokenCache.DeserializeMsalV3(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy,
                    DataProtectionScope.CurrentUser), true);
        });
        app.UserTokenCache.SetAfterAccess(args => {
            // Writes only when MSAL reports a change, so reads such as account lookups leave the
            // file alone.
            if (args.HasStateChanged)
                Atomic.WriteBytes(path, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), entropy,
                    DataProtectionScope.CurrentUser));
        });
        application = app;
        applicationId = clientId;
        return app;
    }

    public Task RemoveAsync(string clientId, string accountId)
    {
        // Uses BindExisting instead of the async preparation, so no Web instance or token is
        // involved.
        MicrosoftRuntime.BindExisting(store.Root);
        EmbeddedDependencies.Native();
        return RemoveCore(clientId, accountId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task RemoveCore(string clientId, string accountId)
    {
        EmbeddedDependencies.Install();
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var app = App(clientId);
            // Removes every cached account with this id, and no match leaves the cache unchanged.
            foreach (var account in await app.GetAccountsAsync().ConfigureAwait(false))
                if (account.HomeAccountId.Identifier == accountId)
                    await app.RemoveAsync(account).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
}
