/*
 * Authentication is driven against StandInNetwork and StandInBroker through a Harness, with a
 * first SignInAsync followed by new Authentication instances over the same store, config and
 * broker to act as later launches. The tests check that a saved account is confirmed silently and
 * reused, and that a changed subject or client id is refused or yields no account. They also check
 * that a planted refresh token redeems only once, that Minecraft refusals surface as UserError
 * messages, and that sign-out clears both the local file and the broker.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdeDex.Tests {
/// <summary>Authentication with the stand-in broker and network.</summary>
public class AuthenticationRules {
    static readonly CancellationToken None = CancellationToken.None;
    static Authentication NextStart(Harness h) { return new Authentication(h.Web, h.Store, new AppLog(h.Store.Root), h.Config, h.Broker); }
    /// <summary>
    /// Plants a credential without a sign-in: the LoginSecret as JSON, encrypted with DPAPI for the
    /// current user under the fixed entropy string, written where Authentication keeps its
    /// credential.
    /// </summary>
    static void SaveRefreshSecret(Harness h, string refreshToken) {
        var secret = new LoginSecret { ClientId = h.Config.MicrosoftClientId, RefreshToken = refreshToken, Microsoft = new MicrosoftIdentity { Subject = h.Net.Player.Subject } };
        File.WriteAllBytes(h.Store.CredentialPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(secret)), Encoding.UTF8.GetBytes("ObdeDex.Account.v1"), DataProtectionScope.CurrentUser));
    }

    [Fact] public async Task TheNextStartValidatesTheSavedAccountSilently() {
        using (var h = new Harness()) {
            var account = await h.Auth.SignInAsync(None);
            Assert.Equal("DenizMC", account.Name); Assert.Equal("2535400000000001", account.Xuid);
            // The Minecraft access token must not appear in the saved credential file.
            Assert.DoesNotContain(account.AccessToken, File.ReadAllText(h.Store.CredentialPath));
            var next = NextStart(h);
            Assert.Null(next.Account);
            var again = await next.EnsureAsync(None);
            Assert.Equal(h.Net.Player.Uuid, again.Id); Assert.Equal(h.Net.Player.Subject, next.Identity.Subject);
            // A second EnsureAsync on the same instance returns the very same account object.
            Assert.Same(again, await next.EnsureAsync(None));
            h.Config.MicrosoftClientId = Guid.NewGuid().ToString();
            // With a different client id in the config, a fresh start gives no account instead of
            // throwing.
            Assert.Null(await NextStart(h).EnsureAsync(None));
        }
    }

    [Fact] public async Task ATokenForAnotherPersonIsRefused() {
        using (var h = new Harness()) {
            await h.Auth.SignInAsync(None);
            // From now on the network mints tokens and ID tokens for a subject that differs from
            // the saved identity, so the silent check must fail.
            h.Net.Player.Subject = "someone-else";
            await Assert.ThrowsAsync<UserError>(() => NextStart(h).EnsureAsync(None));
        }
    }

    [Fact] public async Task ASavedRefreshTokenIsRedeemedOrAsksForTheAccount() {
        using (var h = new Harness()) {
            // Issue registers a refresh token for the player directly, as though an earlier
            // sign-in had received it.
            string refresh = h.Net.Issue(h.Net.Player.Subject);
            SaveRefreshSecret(h, refresh);
            Assert.Equal("DenizMC", (await NextStart(h).EnsureAsync(None)).Name);
            // The redeemed token is spent; the saved record now holds the new one.
            Assert.Equal("DenizMC", (await NextStart(h).EnsureAsync(None)).Name);
            // The network forgot this token when it was first redeemed, so planting it again leads
            // to AccountRequired.
            SaveRefreshSecret(h, refresh);
            await Assert.ThrowsAsync<AccountRequired>(() => NextStart(h).EnsureAsync(None));
        }
    }

    [Fact] public async Task MinecraftRefusalsBecomeUserErrors() {
        using (var h = new Harness()) {
            h.Net.Player.OwnsGame = false;
            // OwnsGame false makes the profile call return 404, which must become a UserError
            // naming Java Edition.
            Assert.Contains("Java Edition", (await Assert.ThrowsAsync<UserError>(() => h.Auth.SignInAsync(None))).Message);
            h.Net.InvalidAppRegistration = true;
            // InvalidAppRegistration makes launcher/login answer 403, and no account may be left
            // set afterwards.
            Assert.Contains("Minecraft için henüz izinli değil", (await Assert.ThrowsAsync<UserError>(() => h.Auth.SignInAsync(None))).Message);
            Assert.Null(h.Auth.Account);
        }
    }

    [Fact] public async Task SignOutForgetsTheAccountHereAndAtTheBroker() {
        using (var h = new Harness()) {
            await h.Auth.SignInAsync(None);
            h.Auth.SignOut();
            Assert.Null(h.Auth.Account); Assert.Null(h.Auth.Identity);
            Assert.False(File.Exists(h.Store.CredentialPath)); Assert.False(h.Broker.Knows("stand-in-account"));
            Assert.Null(await NextStart(h).EnsureAsync(None));
        }
    }

    [Fact] public void FixedEqualsAndValidClientIdEdges() {
        Assert.True(Authentication.FixedEquals("Bearer abc", "Bearer abc"));
        Assert.False(Authentication.FixedEquals("Bearer abc", "Bearer abd"));
        Assert.False(Authentication.FixedEquals("abc", "abcd"));
        // Two nulls compare as unequal, as does an empty string against null.
        Assert.False(Authentication.FixedEquals(null, null));
        Assert.False(Authentication.FixedEquals("", null));
        Assert.True(Authentication.ValidClientId("0F8FAD5B-D9CB-469F-A165-70867728950E"));
        Assert.False(Authentication.ValidClientId(Guid.Empty.ToString()));
        Assert.False(Authentication.ValidClientId("not-a-guid"));
        Assert.False(Authentication.ValidClientId(null));
    }
}
}
