/*
 * End-to-end tests of the launcher's jobs, each driving a LauncherController built by Harness over
 * Net. They cover startup install, sign-in and sign-out, downloads from each provider kind,
 * updates held while the game runs, verification, rollback, play preparation, admission tickets,
 * settings and graphics requests, background polling, news without an API, server status, broker
 * error help, theme round-trips and CurseForge calls. Most tests sign in, publish a release and
 * then run CheckAsync. Results are read back from the controller's Turkish user messages, its
 * PackInfo and the files in the game folder.
 */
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
                // Server status is pointed at a local game server through the theme; its reply
                // gives the 3 / 40 count asserted below.
                h.Net.Servers = new MinecraftStatusMonitor(() => new ReleaseTheme { GameServer = server.Address });
                // The news item is scheduled a minute in the past and then published, so it is
                // visible at once.
                h.Net.News.Publish(h.Net.News.SaveDraft(null, "Sezon açıldı", "Herkese bol şans.", "event", DateTime.UtcNow.AddMinutes(-1), null).Id);
                h.Release("1.0.0");
                await h.SignIn();
                // Start builds a new controller on the same data folder. InitializeAsync therefore
                // has only the saved account to work from.
                h.Start();
                await h.Controller.InitializeAsync();
                // Waits for the status to leave its no-data text.
                await Harness.Until(() => h.Controller.ServerStatus != "Durum bilgisi yok");
                Assert.Equal("Paket hazır. Oyna ile katılabilirsin.", h.Controller.Message);
                Assert.True(h.Controller.PackInfo.HasPack); Assert.Equal("1.0.0", h.Controller.PackInfo.Version);
                Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
                // The banner text carries the release version, which proves the theme came from
                // 1.0.0.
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
            // A credential file exists after sign-in.
            Assert.True(File.Exists(h.Store.CredentialPath));
            h.Controller.SignOut();
            Assert.Equal("Hesap bu cihazdan kaldırıldı.", h.Controller.Message);
            Assert.Equal("Hesabını bağla", h.Controller.AccountName);
            // Sign-out must delete that file, make the broker forget the account, and bring
            // AccountName back to the connect prompt.
            Assert.False(File.Exists(h.Store.CredentialPath));
            Assert.False(h.Broker.Knows("stand-in-account"));
        }
    }

    [Fact] public async Task CheckDownloadsFromEveryProviderKind() {
        using (var h = new Harness()) {
            await h.SignIn();
            // Adds one file for each provider kind other than server hosting.
            h.Release("1.0.0", h.Modrinth("mods/fabric-bridge.jar", "from modrinth"), h.Curse("mods/curse.jar", "from curseforge"), h.Drive("resourcepacks/drive.zip", "from drive"), h.External("shaderpacks/external.zip", "from external"));
            await h.Controller.CheckAsync();
            Assert.Equal("Paket hazır. Oyna ile katılabilirsin.", h.Controller.Message);
            Assert.Equal("from modrinth", File.ReadAllText(h.Game("mods/fabric-bridge.jar")));
            Assert.Equal("from curseforge", File.ReadAllText(h.Game("mods/curse.jar")));
            Assert.Equal("from drive", File.ReadAllText(h.Game("resourcepacks/drive.zip")));
            Assert.Equal("from external", File.ReadAllText(h.Game("shaderpacks/external.zip")));
            // Nine files: the five every release carries plus the four added here.
            Assert.Equal(9, h.Controller.PackInfo.FileCount);
        }
    }

    [Fact] public async Task UpdateWaitsForTheRunningGame() {
        using (var h = new Harness()) {
            await h.SignIn();
            h.Release("1.0.0"); await h.Controller.CheckAsync();
            h.Release("1.1.0");
            // MarkStarting marks the game as running, so the next check holds 1.1.0 as pending.
            h.Controller.Updates.Guard.MarkStarting();
            await h.Controller.CheckAsync();
            Assert.Equal("Hazır · oyun kapanınca uygulanacak", h.Controller.UpdateStatus);
            // While it is pending, the installed mod stays at 1.0.0.
            Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
            // After MarkStopped, a check applies the pending release and HasPending turns false.
            h.Controller.Updates.Guard.MarkStopped();
            await h.Controller.CheckAsync();
            Assert.Equal("Paket güncel · 1.1.0", h.Controller.UpdateStatus);
            Assert.Equal("mod 1.1.0", File.ReadAllText(h.Game("mods/example.jar")));
            Assert.False(h.Controller.Updates.HasPending);
        }
    }

    [Fact] public async Task VerifyFindsAChangedManagedFile() {
        using (var h = new Harness()) {
            await h.SignIn();
            h.Release("1.0.0"); await h.Controller.CheckAsync();
            await h.Controller.VerifyAsync();
            Assert.Equal("Yönetilen dosyaların tamamı doğrulandı.", h.Controller.Message);
            // Overwriting a managed file changes its hash, so verification reports it.
            File.WriteAllText(h.Game("mods/example.jar"), "tampered");
            await h.Controller.VerifyAsync();
            Assert.StartsWith("Farklı veya eksik dosya bulundu.", h.Controller.Message);
        }
    }

    [Fact] public async Task RollbackReturnsToThePreviousPack() {
        using (var h = new Harness()) {
            await h.SignIn();
            h.Release("1.0.0"); await h.Controller.CheckAsync();
            // 1.1.0 adds a seed-policy file that 1.0.0 lacks.
            h.Release("1.1.0", h.Hosted("config/new.toml", "a = 1", "seed")); await h.Controller.CheckAsync();
            // A later check of the same release repairs its files and keeps the rollback point.
            File.WriteAllText(h.Game("mods/example.jar"), "damaged"); await h.Controller.CheckAsync();
            Assert.Equal("mod 1.1.0", File.ReadAllText(h.Game("mods/example.jar")));
            // Rollback is run from a fresh controller after a restart.
            h.Start(); await h.Controller.InitializeAsync();
            // A save created after install is not a managed file and must survive the rollback.
            Directory.CreateDirectory(h.Game("saves")); File.WriteAllText(h.Game("saves/world.dat"), "world");
            await h.Controller.RollbackAsync();
            Assert.Equal("Önceki paket geri yüklendi", h.Controller.UpdateStatus);
            Assert.Equal("1.0.0", h.Controller.PackInfo.Version);
            Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
            // Rollback removes the file that only the newer release added.
            Assert.False(File.Exists(h.Game("config/new.toml")));
            Assert.Equal("world", File.ReadAllText(h.Game("saves/world.dat")));
        }
    }

    /// <summary>
    /// Everything before the launch runs; GameAdmissionBridge's Windows ACL has no Mono
    /// implementation, so here PlayAsync stops there and must release what it held.
    /// </summary>
    [Fact] public async Task PlayPreparesTheGameUpToTheAdmissionBridge() {
        using (var h = new Harness()) {
            await h.SignIn();
            h.Net.Minecraft(); h.Release("1.0.0");
            // Copies Settings through a JSON round-trip, then saves the copy with the low profile
            // and English.
            var settings = Json.Read<Settings>(Json.Write(h.Controller.Settings)); settings.GraphicsProfile = "low"; settings.Language = "en_us"; h.Controller.SaveSettings(settings);
            // options.txt starts with a key binding and graphics values that the low profile
            // changes.
            Directory.CreateDirectory(h.Game("")); File.WriteAllText(h.Game("options.txt"), "key_key.jump:key.keyboard.space\nrenderDistance:12\nsimulationDistance:12\ngraphicsMode:1\nparticles:0\nmaxFps:120\nao:true\nentityShadows:true\nbiomeBlendRadius:2\nmipmapLevels:4\nentityDistanceScaling:1.0\n");
            await h.Controller.PlayAsync();
            // PlayAsync ends at the admission step with the generic failure message, after the
            // preparation logged below.
            Assert.Equal("İşlem tamamlanamadı. Ayrıntılar kayıtlar bölümünde.", h.Controller.Message);
            Assert.Contains(h.Controller.Log.Snapshot(), line => line.Contains("Minecraft 1.21.1 ve NeoForge 21.1.77 dosyaları hazırlandı."));
            string options = File.ReadAllText(h.Game("options.txt"));
            // The low profile lowered renderDistance from 12 to 6 and the language was written,
            // while the key binding was kept.
            Assert.Contains("lang:en_us", options); Assert.Contains("renderDistance:6", options); Assert.Contains("key_key.jump:key.keyboard.space", options);
            // A second launch leaves the file as the first left it.
            await h.Controller.PlayAsync();
            Assert.Equal(options, File.ReadAllText(h.Game("options.txt")));
            // The graphics state file records low as the applied profile.
            Assert.Contains("\"profile\":\"low\"", File.ReadAllText(h.Game(".obdedex-graphics/launcher-state.json")));
            // Preparation wrote the NeoForge version JSON and asset index 17.
            Assert.True(File.Exists(h.Game("versions/neoforge-21.1.77/neoforge-21.1.77.json")));
            Assert.True(File.Exists(h.Game("assets/indexes/17.json")));
            // Shows that the failed launch released everything: the guard can be acquired again,
            // the mod jar opens with no sharing, and GameRunning is false.
            using (var gate = h.Controller.Updates.Guard.Acquire()) Assert.NotNull(gate);
            using (new FileStream(h.Game("mods/example.jar"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            Assert.False(h.Controller.GameRunning);
        }
    }

    [Fact] public async Task AdmissionTicketAfterTheSessionJoin() {
        using (var h = new Harness()) {
            await h.SignIn();
            // Requests a ticket for the signed-in account with two RandomHex(32) values.
            var ticket = await AdmissionClient.Ticket(h.Web, h.Config, h.Auth.Account, AdmissionWire.RandomHex(32), AdmissionWire.RandomHex(32), CancellationToken.None);
            Assert.Equal(h.Net.Player.Uuid, Json.Str(ticket, "uuid", ""));
            // The ticket must be 64 lowercase hex characters, and the uuid must be the player's.
            Assert.Matches("^[a-f0-9]{64}$", Json.Str(ticket, "ticket", ""));
        }
    }

    [Fact] public async Task SettingsLanguageAndTheGamesProfileRequest() {
        using (var h = new Harness()) {
            var settings = Json.Read<Settings>(Json.Write(h.Controller.Settings));
            settings.GameDirectory = Path.Combine(h.Root, "other game"); settings.CloseToTray = true;
            h.Controller.SaveSettings(settings);
            Assert.Equal("Ayarların kaydedildi.", h.Controller.Message);
            // Saving a new game directory also moves the update guard to it.
            Assert.Equal(settings.GameDirectory, h.Controller.Updates.Guard.Root);
            Assert.True(h.Store.Load().CloseToTray);
            h.Controller.SetLanguage("en_us");
            Assert.Equal("en_us", h.Store.Load().Language);
            // A request file in .obdedex-graphics asks for the high profile. Importing it updates
            // the saved settings, turns RecommendedMemory on and deletes the file.
            Atomic.Write(h.Game(".obdedex-graphics/request.json"), "{\"schemaVersion\":1,\"profile\":\"high\",\"requestId\":\"" + Guid.NewGuid() + "\"}");
            h.Controller.ImportPerformanceRequest();
            Assert.Equal("high", h.Store.Load().GraphicsProfile);
            Assert.True(h.Store.Load().RecommendedMemory);
            Assert.False(File.Exists(h.Game(".obdedex-graphics/request.json")));
        }
    }

    [Fact] public async Task BackgroundPollRunsAFullCheckOnlyForANewRelease() {
        using (var h = new Harness()) {
            await h.SignIn();
            h.Release("1.0.0"); await h.Controller.CheckAsync();
            h.Release("1.1.0");
            await h.Controller.CheckPublishedUpdateAsync();
            // A new release seen by the poll is installed.
            Assert.Equal("1.1.0", h.Controller.PackInfo.Version);
            h.Net.News.Publish(h.Net.News.SaveDraft(null, "Bakım", "Yarın bakım var.", "maintenance", DateTime.UtcNow.AddMinutes(-1), null).Id);
            // Sets the private lastCommunityUtc field to MinValue, so the next poll picks up the
            // new news item.
            typeof(LauncherController).GetField("lastCommunityUtc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(h.Controller, DateTime.MinValue);
            // Counts manifest requests made so far, so the next poll can be shown to add none when
            // no release is new.
            int manifests = h.Net.Requests.Count(r => r.Contains("/api/v1/manifests/"));
            await h.Controller.CheckPublishedUpdateAsync();
            Assert.Equal(manifests, h.Net.Requests.Count(r => r.Contains("/api/v1/manifests/")));
            Assert.Equal("Bakım", h.Controller.News.Single().Title);
        }
    }

    [Fact] public async Task StaffNewsReachesTheLauncherWithoutAnApi() {
        using (var h = new Harness(api: false)) {
            // Staff news is kept in the launcher's own data folder, since there is no API.
            var staff = new NewsRepository(h.Store.Root);
            var draft = staff.SaveDraft(null, "Turnuva", "Cumartesi 20:00.", "event", DateTime.UtcNow.AddMinutes(-1), null);
            await h.Controller.CheckAsync();
            // A saved draft is not shown.
            Assert.Empty(h.Controller.News);
            staff.Publish(draft.Id);
            await h.Controller.CheckAsync();
            // Without an API the pack status says no source is defined, yet published news still
            // shows.
            Assert.Equal("Paket kaynağı tanımlanmadı", h.Controller.UpdateStatus);
            Assert.Equal("Turnuva", h.Controller.News.Single().Title);
            staff.Unpublish(draft.Id);
            await h.Controller.CheckAsync();
            Assert.Empty(h.Controller.News);
            // History records every action in order.
            Assert.Equal(new[] { "draft-saved", "published", "unpublished" }, staff.All().Single().History.Select(a => a.Action));
        }
    }

    [Fact] public async Task GameServerProbeRoundTripsThroughItsData() {
        using (var server = new StandInGameServer()) {
            var monitor = new MinecraftStatusMonitor(() => new ReleaseTheme { Title = "Test", GameServer = server.Address });
            var status = await monitor.GetAsync(CancellationToken.None);
            // Status data survives a JSON round-trip through FromData.
            var read = GameServerStatus.FromData(Json.Object(Json.Write(status.Data())));
            Assert.Equal("online", read.State); Assert.Equal(3, read.Online); Assert.Equal(40, read.Maximum); Assert.Equal("Test", read.Name);
            server.Online = 7;
            // A second GetAsync returns the same object even though the player count changed.
            Assert.Same(status, await monitor.GetAsync(CancellationToken.None));
        }
    }

    [Fact] public async Task AccountSetupHelpForTheBrokersRegistrationError() {
        using (var h = new Harness()) {
            h.Broker.ProviderError = "WAM_provider_error_2156265475";
            await h.Controller.SignInAsync();
            // For this numeric provider error, the message starts with a code in hex form, and the
            // help detail includes the broker redirect address built from the client id.
            Assert.StartsWith("Windows hesap kaydı doğrulanamadı (0x80860003)", h.Controller.Message);
            Assert.Contains("ms-appx-web://microsoft.aad.brokerplugin/" + h.Net.ClientId, h.Controller.AccountHelpDetail);
            h.Broker.ProviderError = "WAM_provider_error_7";
            await h.Controller.SignInAsync();
            // Another provider error gets a general message that quotes the raw error.
            Assert.StartsWith("Windows Microsoft girişi tamamlanamadı (WAM_provider_error_7)", h.Controller.Message);
        }
    }

    [Fact] public void ReleaseThemeRecordReadsBackItsOwnData() {
        var theme = ReleaseTheme.Read(Json.Object("{\"title\":\"Yaz Sezonu\",\"version\":\"2.0\",\"gameServer\":\"play.obdedex.test:25570\",\"accent\":\"#112233\",\"background\":\"#445566\",\"button\":\"#778899\"}"));
        // Writes the theme and reads it back, and every field must match.
        var read = ReleaseTheme.Read(Json.Object(Json.Write(theme.Data())));
        Assert.Equal(new[] { "Yaz Sezonu", "2.0", "play.obdedex.test:25570", "#112233", "#445566", "#778899" }, new[] { read.Title, read.Version, read.GameServer, read.Accent, read.Background, read.Button });
        // An accent that is not #RRGGBB is refused with a UserError carrying this message.
        Assert.Equal("Tema rengi #RRGGBB biçiminde olmalı.", Assert.Throws<UserError>(() => ReleaseTheme.Read(Json.Object("{\"accent\":\"blue\"}"))).Message);
    }

    [Fact] public async Task CurseForgeApiCallWithAKey() {
        using (var h = new Harness()) {
            const string path = "/v1/mods/1234/files/5678";
            // Puts a file response at the CurseForge API address for the path.
            h.Net.Publish("https://api.curseforge.com" + path, Harness.Bytes("{\"data\":{\"id\":5678,\"fileName\":\"example.jar\"}}"));
            Assert.Equal("example.jar", Json.Str(Json.Map(await h.Web.CurseAsync(path, null, "test-key", CancellationToken.None), "data"), "fileName", ""));
            // A key made only of whitespace is treated as missing, with a UserError.
            Assert.Equal("CurseForge API anahtarı veya istek yolu eksik.", (await Assert.ThrowsAsync<UserError>(() => h.Web.CurseAsync(path, null, " ", CancellationToken.None))).Message);
        }
    }
}
}
