/*
 * Tests ConfigText, which reads and edits settings in json, json5, toml, java-properties and
 * minecraft-options text, then PerformanceProfiles.Apply on a game folder and
 * GraphicsPackage.Bindings on profile JSON. Get returns a Setting whose Raw is the value's source
 * text and whose Exists says whether the key was found. Edit writes a Raw setting in place,
 * inserts it when missing, and removes the key when given an empty Setting(). Most edits are
 * checked by reading them back with Get, so the key syntax must agree: pointers for the JSON
 * kinds, dotted table paths for TOML, plain keys otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObdeDex.Graphics;
using Xunit;

namespace ObdeDex.Tests {
public class GraphicsRules {
    /// <summary>
    /// Wraps a raw source token, such as 90 or "a", as a Setting to write.
    /// </summary>
    static Setting Raw(string raw) { return new Setting(raw); }

    [Fact] public void JsonPointerEditsInsertsAndRemoves() {
        string text = "{\n \"video\": {\"fov\": 70, \"gui\": 2},\n \"name\": \"x\"\n}";
        Assert.Equal("70", ConfigText.Get(text, "json", "/video/fov").Raw);
        Assert.Contains("\"fov\": 90", ConfigText.Edit(text, "json", "/video/fov", Raw("90")));
        // A pointer to a missing object and key creates both; here an audio object holding volume
        // 0.5 is added.
        string inserted = ConfigText.Edit(text, "json", "/audio/volume", Raw("0.5"));
        Assert.Equal("0.5", ConfigText.Get(inserted, "json", "/audio/volume").Raw);
        string removed = ConfigText.Edit(text, "json", "/video/fov", new Setting());
        // Removing fov leaves its sibling gui readable with the same value.
        Assert.False(ConfigText.Get(removed, "json", "/video/fov").Exists); Assert.Equal("2", ConfigText.Get(removed, "json", "/video/gui").Raw);
        // Removing the last member also drops the comma before it and leaves the rest of the text
        // byte for byte.
        Assert.Equal("{\n \"video\": {\"fov\": 70, \"gui\": 2}\n}", ConfigText.Edit(text, "json", "/name", new Setting()));
        // Strict json refuses duplicate keys and trailing commas, while json5 below accepts a
        // trailing comma.
        Assert.Throws<FormatException>(() => ConfigText.Get("{\"a\":1,\"a\":2}", "json", "/a"));
        Assert.Throws<FormatException>(() => ConfigText.Get("{\"a\":1,}", "json", "/a"));
    }

    [Fact] public void Json5AcceptsItsRelaxedForms() {
        // Covers both comment kinds, unquoted and single-quoted keys, a hex number, a leading-dot
        // decimal and a trailing comma.
        string text = "{\n // comment\n fov: 0x46, /* block */ 'gui': .5,\n}";
        // Raw keeps the value as written, so 0x46 is not turned into a decimal.
        Assert.Equal("0x46", ConfigText.Get(text, "json5", "/fov").Raw);
        Assert.Equal(".5", ConfigText.Get(text, "json5", "/gui").Raw);
        Assert.Equal("2", ConfigText.Get(ConfigText.Edit(text, "json5", "/gui", Raw("2")), "json5", "/gui").Raw);
    }

    [Fact] public void TomlTablesAndMultiLineValues() {
        // Covers a root key before any table, a multi-line array, a triple-quoted string spanning
        // lines, and a trailing comment after a value.
        string text = "top = 1\n[client]\nlist = [\n 1,\n 2\n]\ntext = \"\"\"a\nb\"\"\"\nfov = 70 # degrees\n";
        Assert.Equal("70", ConfigText.Get(text, "toml", "client.fov").Raw);
        // A multi-line array's Raw spans every line up to its closing bracket.
        Assert.Equal("[\n 1,\n 2\n]", ConfigText.Get(text, "toml", "client.list").Raw);
        string edited = ConfigText.Edit(text, "toml", "client.fov", Raw("90"));
        // The value is replaced in place and the trailing comment is kept.
        Assert.Contains("fov = 90 # degrees", edited);
        // Editing a key in a table that does not exist adds it. A bare key such as root is read
        // back from the top level.
        Assert.Equal("5", ConfigText.Get(ConfigText.Edit(text, "toml", "server.port", Raw("5")), "toml", "server.port").Raw);
        Assert.Equal("3", ConfigText.Get(ConfigText.Edit(text, "toml", "root", Raw("3")), "toml", "root").Raw);
        // Opening the same table twice is a format error.
        Assert.Throws<FormatException>(() => ConfigText.Get("[a]\nx = 1\n[a]\ny = 2\n", "toml", "a.x"));
    }

    [Fact] public void PropertiesEscapesAndTheRefusedContinuation() {
        // An escaped space belongs to the key, so the key is "my key". The # line is a comment.
        Assert.Equal("on", ConfigText.Get("# c\nmy\\ key = on\n", "java-properties", "my key").Raw);
        Assert.Equal("x", ConfigText.Get("\\u0041b:x\n", "java-properties", "Ab").Raw);
        // A backslash line continuation is refused rather than joined.
        Assert.Throws<FormatException>(() => ConfigText.Get("a = 1 \\\n  2\n", "java-properties", "a"));
        Assert.Throws<FormatException>(() => ConfigText.Get("a=1\na=2\n", "java-properties", "a"));
    }

    [Fact] public void MinecraftOptionsAppendAndEqualRules() {
        // A missing key is appended on its own line at the end.
        Assert.Equal("lang:tr_tr\nmaxFps:60\n", ConfigText.Edit("lang:tr_tr\n", "minecraft-options", "maxFps", Raw("60")));
        // Removing a key drops its whole line, and the remaining lines keep their CRLF endings.
        Assert.Equal("a:1\r\n", ConfigText.Edit("a:1\r\nb:2\r\n", "minecraft-options", "b", new Setting()));
        // Numbers compare by value, so 1, 1.0 and 1e0 match. Either quote kind matches the other
        // but not a bare word. Two absent settings match, and absent does not match an empty raw
        // value.
        Assert.True(ConfigText.Equal(Raw("1"), Raw("1.0"))); Assert.True(ConfigText.Equal(Raw("1e0"), Raw("1")));
        Assert.True(ConfigText.Equal(Raw("\"a\""), Raw("'a'"))); Assert.False(ConfigText.Equal(Raw("\"a\""), Raw("a")));
        Assert.True(ConfigText.Equal(new Setting(), new Setting())); Assert.False(ConfigText.Equal(new Setting(), Raw("")));
    }

    [Fact] public void ABuiltInProfileChangesOnlyGraphicsAndOnlyOnce() {
        string root = Path.Combine(Path.GetTempPath(), "obdedex-graphics-" + Guid.NewGuid().ToString("N"));
        // A fresh GUID folder keeps journals from other runs out of the single-journal count
        // below.
        var store = new AppStore(Path.Combine(root, "data")); var settings = new Settings { GameDirectory = Path.Combine(root, "game"), GraphicsProfile = "ultra" };
        var guard = new InstanceGuard(settings.GameDirectory);
        // Starts options.txt with a key binding, a volume and two graphics values that the ultra
        // profile changes.
        File.WriteAllText(Path.Combine(settings.GameDirectory, "options.txt"), "key_key.jump:key.keyboard.space\nsoundCategory_master:0.4\nrenderDistance:8\nmaxFps:260\n");
        var log = new List<string>();
        // Apply is given a lease acquired from the game folder's InstanceGuard.
        using (var lease = guard.Acquire()) {
            PerformanceProfiles.Apply(settings, store, lease, log.Add);
            string options = File.ReadAllText(Path.Combine(settings.GameDirectory, "options.txt"));
            // Non-graphics keys keep their place and value.
            Assert.Contains("key_key.jump:key.keyboard.space\nsoundCategory_master:0.4\n", options);
            Assert.Contains("renderDistance:24\n", options); Assert.Contains("graphicsMode:2\n", options);
            // The log line reports the profile name and the count of changed settings, here 9.
            Assert.Equal("Performans profili uygulandı: Ultra · 9 ayar değişti.", log[0]);
            // A second Apply with the same profile logs nothing and leaves a single journal file.
            PerformanceProfiles.Apply(settings, store, lease, log.Add);
            Assert.Single(log);
            Assert.Single(Directory.GetFiles(Path.Combine(settings.GameDirectory, ".obdedex-graphics", "journals")));
        }
        // With a null lease, Apply throws UserError.
        Assert.Throws<UserError>(() => PerformanceProfiles.Apply(new Settings { GameDirectory = settings.GameDirectory, GraphicsProfile = "low" }, store, null, log.Add));
    }

    [Fact] public void BindingsRefuseABadProfile() {
        string root = Path.Combine(Path.GetTempPath(), "obdedex-bindings");
        // Builds a one-file profile, so each case varies only the file path and the format.
        Func<string, string, Dictionary<string, object>> profile = (path, format) => Json.Object("{\"schemaVersion\":1,\"profile\":\"low\",\"files\":[{\"path\":\"" + path + "\",\"format\":\"" + format + "\",\"settings\":{\"maxFps\":\"60\"}}]}");
        Assert.Single(GraphicsPackage.Bindings(root, profile("options.txt", "minecraft-options")));
        // A path escaping the root, or one inside .obdedex-graphics, is a UserError.
        Assert.Throws<UserError>(() => GraphicsPackage.Bindings(root, profile("../options.txt", "minecraft-options")));
        Assert.Throws<UserError>(() => GraphicsPackage.Bindings(root, profile(".obdedex-graphics/x.txt", "minecraft-options")));
        // The yaml format, and a json binding for options.json, are refused with FormatException
        // instead.
        Assert.Throws<FormatException>(() => GraphicsPackage.Bindings(root, profile("options.txt", "yaml")));
        Assert.Throws<FormatException>(() => GraphicsPackage.Bindings(root, profile("options.json", "json")));
    }
}
}
