using Xunit;

// One display and one keyboard: xunit runs the tests of one class one after another.
public class SetupTests {
    /// <summary>
    /// xunit builds a new instance per test, so each test gets an empty HOME.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string Dest => Path.Combine(home, ".local", "share", "TorvovexAssistant");

    string Run(params string[] dialogs) {
        using var setup = Package.Mono(Path.Combine(Package.Folder, "Setup.exe"), start => {
            start.Environment["HOME"] = home;
            // Dest assumes the default data folder under HOME, so an inherited XDG_DATA_HOME must
            // not redirect it.
            start.Environment.Remove("XDG_DATA_HOME");
            // Commands in stubs shadow real ones; the "explorer.exe: open" line checked below is
            // read from Setup's standard output.
            start.Environment["PATH"] = Path.Combine(Package.Root, "stubs") + ":" + start.Environment["PATH"];
        });
        foreach (string name in dialogs) {
            // The window name is a regular expression; xdotool waits until a matching window is
            // visible, then presses Return in it.
            using var xdotool = System.Diagnostics.Process.Start("xdotool", ["search", "--sync", "--onlyvisible", "--name", name, "windowfocus", "--sync", "key", "Return"]);
            Package.Exit(xdotool);
        }
        Package.Exit(setup);
        return setup.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void InstallsAndRegistersTheUpdateHelper() {
        string printed = Run("Torvovex Assistant", "^OK$");
        string extension = Path.Combine(Dest, "extension"), updater = Path.Combine(Dest, "Updater.exe");
        Assert.Equal(File.ReadAllText(Path.Combine(Package.Folder, "extension", "manifest.json")), File.ReadAllText(Path.Combine(extension, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(extension, "background.js")) && File.Exists(updater));
        string id = File.ReadAllText(Path.Combine(Package.Folder, "extension-id.txt")).Trim();
        string manifest = File.ReadAllText(Path.Combine(Dest, "native-host.json"));
        Assert.Contains("\"path\":\"" + updater + "\"", manifest);
        Assert.Contains("\"allowed_origins\":[\"chrome-extension://" + id + "/\"]", manifest);
        foreach (string browser in new[] { "microsoft/edge", "google/chrome" }) {
            // Mono keeps the CurrentUser registry as folders under ~/.mono/registry.
            string values = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", browser, "nativemessaginghosts", "cn.solrelio.torvovex_updater", "values.xml");
            Assert.Contains(">" + Path.Combine(Dest, "native-host.json") + "<", File.ReadAllText(values));
        }
        Assert.Contains("explorer.exe: open " + extension + "\n", printed);
    }

    [Fact]
    public void RefusesToOverwriteAnInstall() {
        string manifest = Path.Combine(Dest, "extension", "manifest.json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest));
        File.WriteAllText(manifest, "{\"version\":\"9.0.0\"}");
        Run("^OK$");
        Assert.Equal("{\"version\":\"9.0.0\"}", File.ReadAllText(manifest));
        // A refused install must leave nothing else in Dest.
        Assert.Equal([Path.Combine(Dest, "extension")], Directory.GetFileSystemEntries(Dest));
    }
}
