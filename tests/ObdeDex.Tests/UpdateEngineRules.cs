/*
 * Tests the update engine through a Harness that hosts releases and exposes the game folder. The
 * tests cover staging and applying packs, planning what a new manifest would change, refusing
 * changes while the game lease is held, recovering from an interrupted journal, and one-step
 * rollback. Each test builds and disposes its own Harness. Install is the shared helper that
 * parses, stages and applies a pack in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdeDex.Tests {
/// <summary>UpdateEngine as the controller builds it, over PlatformSources and the stand-in network.</summary>
public class UpdateEngineRules {
    static async Task<PackManifest> Install(Harness h, string version, params object[] files) {
        // Stages with a no-op progress callback, then requires Apply to succeed, so callers start
        // from this pack installed.
        var pack = PackManifest.Parse(h.Release(version, files));
        await h.Controller.Updates.StageAsync(pack, (text, progress) => { }, CancellationToken.None);
        Assert.True(h.Controller.Updates.Apply(pack));
        return pack;
    }

    [Fact] public async Task PlanSortsEachFileByWhatIsOnDisk() {
        using (var h = new Harness()) {
            var updates = h.Controller.Updates;
            await Install(h, "1.0.0", h.Hosted("config/a.toml", "a = 1", "seed"), h.Hosted("kubejs/old.js", "old"));
            // Right after installing, the disk matches the current manifest, so planning against
            // it downloads nothing.
            Assert.Empty(updates.Plan(updates.CurrentManifest()).Downloads);
            File.WriteAllText(h.Game("config/a.toml"), "a = 2");
            File.WriteAllText(h.Game("mods/example.jar"), "changed");
            // A directory now sits where the file was, which the plan is expected to report as a
            // conflict rather than a download.
            File.Delete(h.Game("obdedex/theme/logo.png")); Directory.CreateDirectory(h.Game("obdedex/theme/logo.png"));
            File.Delete(h.Game("obdedex/theme/theme.json"));
            // Expected trace: the edited jar and the deleted theme.json are downloaded again,
            // along with banner.png. The edited a.toml counts as one preserved setting, and
            // kubejs/old.js, absent from 1.1.0, is a removal.
            var plan = updates.Plan(PackManifest.Parse(h.Release("1.1.0", h.Hosted("config/a.toml", "a = 1", "seed"))));
            Assert.Equal(new[] { "mods/example.jar", "obdedex/theme/banner.png", "obdedex/theme/theme.json" }, plan.Downloads.Select(f => f.Path).OrderBy(p => p));
            Assert.Equal(new[] { "obdedex/theme/logo.png" }, plan.Conflicts);
            Assert.Equal(1, plan.PreservedSettings);
            Assert.Equal("kubejs/old.js", plan.Removals.Single().Path);
        }
    }

    [Fact] public async Task ApplyWaitsWhileTheLeaseSaysTheGameRuns() {
        using (var h = new Harness()) {
            var updates = h.Controller.Updates;
            var pack = PackManifest.Parse(h.Release("1.0.0"));
            await updates.StageAsync(pack, (text, progress) => { }, CancellationToken.None);
            // With the lease marked as starting, Apply, Recover and Rollback all refuse. The
            // staged pack stays pending, and nothing reaches the game folder.
            updates.Guard.MarkStarting();
            Assert.False(updates.Apply(pack));
            Assert.True(updates.HasPending); Assert.Null(updates.CurrentManifest()); Assert.False(File.Exists(h.Game("mods/example.jar")));
            Assert.False(updates.Recover()); Assert.False(updates.Rollback());
            updates.Guard.MarkStopped();
            // Once the lease is stopped, the pack returned by Pending applies and clears the
            // pending state.
            Assert.True(updates.Apply(updates.Pending()));
            Assert.False(updates.HasPending); Assert.Equal("1.0.0", updates.CurrentManifest().Version);
        }
    }

    [Fact] public async Task RecoverPutsBackAnInterruptedApply() {
        using (var h = new Harness()) {
            var updates = h.Controller.Updates;
            await Install(h, "1.0.0");
            await Install(h, "1.1.0", h.Hosted("kubejs/new.js", "new"));
            // As if the process died after moving files, before the journal reached committed.
            string journal = Path.Combine(updates.Guard.Meta, "journal.json");
            File.WriteAllText(journal, File.ReadAllText(journal).Replace("\"committed\"", "\"prepared\""));
            // Recover undoes the prepared 1.1.0 apply: version, jar contents and the added
            // kubejs/new.js all return to 1.0.0.
            Assert.True(updates.Recover());
            Assert.Equal("1.0.0", updates.CurrentManifest().Version);
            Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
            Assert.False(File.Exists(h.Game("kubejs/new.js")));
            // After recovery there is no earlier pack to roll back to.
            Assert.Throws<UserError>(() => updates.Rollback());
        }
    }

    [Fact] public async Task RollbackOnceToThePreviousPackOnly() {
        using (var h = new Harness()) {
            var updates = h.Controller.Updates;
            await Install(h, "1.0.0", h.Hosted("kubejs/old.js", "old"));
            // With a single pack installed there is no previous pack, so Rollback throws.
            Assert.Throws<UserError>(() => updates.Rollback());
            await Install(h, "1.1.0");
            Assert.False(File.Exists(h.Game("kubejs/old.js")));
            Assert.True(updates.Rollback());
            Assert.Equal("1.0.0", updates.CurrentManifest().Version);
            Assert.Equal("old", File.ReadAllText(h.Game("kubejs/old.js")));
            Assert.Equal("mod 1.0.0", File.ReadAllText(h.Game("mods/example.jar")));
            // Rollback goes back one step only; a second call throws.
            Assert.Throws<UserError>(() => updates.Rollback());
        }
    }
}
}
