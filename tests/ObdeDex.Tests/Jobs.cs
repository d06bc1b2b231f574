using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdeDex.Tests {
/// <summary>One test a job, through LauncherController as Program joins it.</summary>
public class Jobs {
    [Fact] public async Task StartupInstallsThePackForTheSavedAccount() {
        using (var h = new Harness()) {
            using (var server = new StandInGameServer()) {
                h.Net.Servers = new MinecraftStatusMonitor(() => new ReleaseTheme { GameServer = server.Address });
                h.Net.News.Publish(h.Net.News.SaveDraft(null, "Sezon açıldı", "Herkese bol şans.", "event", DateTime.UtcNow.AddMinutes(-1), null).Id);
                h.Release("1.0.0");
                await h.SignIn();
                h.Start();
                await h.Controller.InitializeAsync();
                await Harness.Until(() => h.Controller.ServerStatus != "Durum bilgisi yok");
                Assert.Equal("Paket hazır. Oyna ile katılabilirsin.", h.Controller.Message);
                Assert.True(h.Controller.PackInfo.HasPack); Assert.Equal("1.0.0", h.Controller.PackInfo.Version);
                Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
                Assert.Equal("banner 1.0.0", File.ReadAllText(h.Controller.ThemeBannerPath));
                Assert.NotNull(h.Controller.ThemeLogoPath);
                Assert.Equal("Sezon açıldı", h.Controller.News.Single().Title);
                Assert.Equal("Çevrimiçi · 3 / 40 oyuncu", h.Controller.ServerStatus);
                Assert.Equal("deniz@example.com", h.Controller.AccountName);
            }
        }
    }

    [Fact] public async Task SignInThenSignOut() {
        using (var h = new Harness()) {
            h.Release("1.0.0");
            await h.Controller.SignInAsync();
            Assert.True(h.Controller.MicrosoftAccountConnected);
            Assert.Equal("Minecraft · DenizMC", h.Controller.AccountSubtitle);
            Assert.True(File.Exists(h.Store.CredentialPath));
            h.Controller.SignOut();
            Assert.Equal("Hesap bu cihazdan kaldırıldı.", h.Controller.Message);
            Assert.Equal("Hesabını bağla", h.Controller.AccountName);
            Assert.False(File.Exists(h.Store.CredentialPath));
            Assert.False(h.Broker.Knows("broker-ms-subject-1"));
        }
    }
}
}
