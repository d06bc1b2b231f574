/*
 * Unit tests for the launcher's core rules: the JSON reading helpers, managed-path checks,
 * settings validation, secret masking in the log, and the match between names in MainWindow.xaml
 * and the lookups in WindowShell.cs. The first four build their inputs in memory or under the temp
 * folder. The last reads repository files through Repository, so it depends on the test binaries
 * sitting somewhere below the folder that holds ObdeDex.sln.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ObdeDex.Tests {
public class CoreRules {
    /// <summary>
    /// Walks up from the test binary folder until it finds a directory holding ObdeDex.sln, then
    /// joins the relative path to that directory. If no ancestor holds the file, dir becomes null
    /// at the top and the next FullName access throws NullReferenceException.
    /// </summary>
    static string Repository(string relative) { var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!File.Exists(Path.Combine(dir.FullName, "ObdeDex.sln"))) dir = dir.Parent; return Path.Combine(dir.FullName, relative); }

    [Fact] public void JsonReadsBothArrayFormsAndOnlyWholeNumbers() {
        var parsed = Json.Object("{\"a\":[1,2],\"n\":3.0,\"f\":3.5,\"s\":\"x\",\"o\":{\"k\":true}}");
        // Json.Object gives arrays as object[], while Json.Read into a dictionary gives them as
        // ArrayList. List has to accept both, so each form is counted.
        Assert.IsType<object[]>(parsed["a"]);
        Assert.Equal(2, Json.List(parsed, "a").Count);
        var typed = Json.Read<Dictionary<string, object>>("{\"a\":[1,2]}");
        Assert.IsType<ArrayList>(typed["a"]);
        Assert.Equal(2, Json.List(typed, "a").Count);
        // A key whose value is not an array gives an empty list rather than an error.
        Assert.Empty(Json.List(parsed, "s"));
        // Num takes 3.0 as the whole number 3. It falls back to the default -1 for 3.5 and for a
        // string.
        Assert.Equal(3, Json.Num(parsed, "n", -1)); Assert.Equal(-1, Json.Num(parsed, "f", -1)); Assert.Equal(-1, Json.Num(parsed, "s", -1));
        // Map of a non-object value is also empty, like List above.
        Assert.True(Json.Bool(Json.Map(parsed, "o"), "k", false)); Assert.Empty(Json.Map(parsed, "s"));
        // A top-level array is not an object, so Object throws FormatException.
        Assert.Throws<FormatException>(() => Json.Object("[1]"));
    }

    [Fact] public void SafePathRefusesEscapesAndForeignPackPaths() {
        string root = Path.Combine(Path.GetTempPath(), "obdedex-safe");
        Assert.Equal(Path.Combine(root, "mods", "a.jar"), SafePath.Managed(root, "mods/a.jar"));
        // Refused forms: parent escapes, empty or dot segments, absolute Unix or drive paths,
        // backslashes, a trailing dot or space, device names even with an extension, the
        // launcher's own .obdedex folders in any letter case, and the empty string.
        foreach (string bad in new[] { "../x", "mods//a.jar", "mods/./a.jar", "/etc/passwd", "C:/x", "mods\\a.jar", "mods/a.jar.", "mods/a ", "CON", "mods/nul.txt", ".obdedex/installed.json", ".OBDEDEX-graphics/x", "" })
            Assert.Throws<UserError>(() => SafePath.Managed(root, bad));
        Assert.Throws<UserError>(() => SafePath.Inside(root, "../outside"));
        // Check refuses a path that is not absolute.
        Assert.Throws<UserError>(() => SafePath.Check("relative/path"));
        Directory.CreateDirectory(root + "-target");
        string link = Path.Combine(root + "-linked");
        // Runs ln once to make root-linked a symbolic link to a real directory. Inside must then
        // refuse a root reached through that link, even for a plain file name.
        if (!Directory.Exists(link)) System.Diagnostics.Process.Start("ln", "-s " + root + "-target " + link).WaitForExit();
        Assert.Throws<UserError>(() => SafePath.Inside(link, "file.txt"));
    }

    [Fact] public void SettingsValidateRefusesWhatTheLauncherCannotUse() {
        // A fresh Settings with only an absolute game directory must validate. Each bad action
        // then changes one field on a new copy, so any failure points to that field.
        Func<Settings> good = () => new Settings { GameDirectory = Path.GetTempPath() + "game" };
        good().Validate();
        // Refused values: a relative game path, an unknown language, channel or graphics profile,
        // memory of 1024 or 40000 MB, and a relative Java path.
        foreach (Action<Settings> bad in new Action<Settings>[] { s => s.GameDirectory = "game", s => s.Language = "de_de", s => s.Channel = "nightly", s => s.GraphicsProfile = "extreme", s => s.MemoryMb = 1024, s => s.MemoryMb = 40000, s => s.JavaPath = "bin/java" }) {
            var settings = good(); bad(settings);
            Assert.Throws<UserError>(() => settings.Validate());
        }
    }

    [Fact] public void LogMasksSecretsInEveryLaterLine() {
        string root = Path.Combine(Path.GetTempPath(), "obdedex-log-" + Guid.NewGuid().ToString("N"));
        // Added is counted to check that it fires once for the single written line.
        var log = new AppLog(root); int added = 0; log.Added += () => added++;
        // Secret must be registered before Write, so the token is masked in every line written
        // afterwards.
        log.Secret("token-123");
        log.Write("Bearer token-123 sent");
        Assert.EndsWith("Bearer *** sent", log.Snapshot().Single());
        // The mask must also hold in the file on disk, not only in the in-memory Snapshot.
        Assert.DoesNotContain("token-123", File.ReadAllText(Path.Combine(root, "logs", "launcher.log")));
        Assert.Equal(1, added);
    }

    [Fact] public void MainWindowNamesEveryElementTheShellLooksUp() {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Maps each x:Name to its element type; for example, a Button named NavHome gives NavHome
        // → Button. ToDictionary throws if two elements share a name.
        var named = XDocument.Load(Repository("src/MainWindow.xaml")).Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
        string shell = File.ReadAllText(Repository("src/WindowShell.cs"));
        // Every Find<T>("name") in the shell source must name an element whose XAML type is
        // exactly T.
        foreach (Match m in Regex.Matches(shell, "Find<(\\w+)>\\(\"(\\w+)\"\\)")) { Assert.True(named.ContainsKey(m.Groups[2].Value), m.Groups[2].Value); Assert.Equal(m.Groups[1].Value, named[m.Groups[2].Value]); }
        // Every name passed to Bind or BindAsync must belong to a Button.
        foreach (Match m in Regex.Matches(shell, "Bind(?:Async)?\\(\"(\\w+)\"")) Assert.Equal("Button", named[m.Groups[1].Value]);
        // Each page needs both a <Page>Page element and a Nav<Page> button.
        foreach (string page in new[] { "Home", "Pack", "News", "Settings", "Logs" }) { Assert.True(named.ContainsKey(page + "Page")); Assert.Equal("Button", named["Nav" + page]); }
        Assert.Contains("x:Key=\"Card\"", File.ReadAllText(Repository("src/MainWindow.xaml")));
    }
}
}
