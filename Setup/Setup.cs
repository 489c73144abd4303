/*
 * Copies an extension folder and an updater executable from the program's own directory into a
 * per-user folder. It then writes a native messaging host manifest that points at the updater and
 * admits only the extension ID read from a text file, and registers that manifest for Edge and
 * Chrome under the current user. Main runs these steps in order after a Yes answer, and any
 * exception ends in one error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

class Setup {
    /// <summary>
    /// Recursively mirrors a directory tree and overwrites same-named files; files already at the
    /// destination that are not in the source stay in place.
    /// </summary>
    static void Copy(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
    [STAThread] static void Main() {
        try {
            string source = AppDomain.CurrentDomain.BaseDirectory;
            string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvovexAssistant");
            // The presence of the extension subfolder counts as an existing install, so a later
            // run stops here before asking anything.
            if (Directory.Exists(Path.Combine(dest, "extension"))) { MessageBox.Show("Already installed. Use the extension update check. Do not overwrite a newer installation."); return; }
            if (MessageBox.Show("Install Torvovex Assistant in your local user folder and register its update helper for Edge/Chrome?", "Torvovex Assistant", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Directory.CreateDirectory(dest);
            Copy(Path.Combine(source, "extension"), Path.Combine(dest, "extension"));
            File.Copy(Path.Combine(source, "Updater.exe"), Path.Combine(dest, "Updater.exe"), true);
            string id = File.ReadAllText(Path.Combine(source, "extension-id.txt")).Trim();
            // Backslashes are doubled so the path is a valid JSON string, e.g. C:\a becomes C:\\a.
            string manifest = "{\"name\":\"cn.solrelio.torvovex_updater\",\"description\":\"Torvovex signed package updater\",\"path\":\"" + Path.Combine(dest, "Updater.exe").Replace("\\", "\\\\") + "\",\"type\":\"stdio\",\"allowed_origins\":[\"chrome-extension://" + id + "/\"]}";
            string manifestPath = Path.Combine(dest, "native-host.json");
            File.WriteAllText(manifestPath, manifest, new UTF8Encoding(false));
            // Each browser finds the host by this key name, and the key's default value holds the
            // manifest path.
            foreach (string browser in new[] { "Microsoft\\Edge", "Google\\Chrome" }) using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\" + browser + "\\NativeMessagingHosts\\cn.solrelio.torvovex_updater")) key.SetValue("", manifestPath);
            Clipboard.SetText(Path.Combine(dest, "extension"));
            Process.Start("explorer.exe", Path.Combine(dest, "extension"));
            MessageBox.Show("Setup complete. Extension folder path copied. In Edge open edge://extensions, enable Developer mode, choose Load unpacked, and paste this folder path. Remove the old extension first.\n\n" + Path.Combine(dest, "extension"));
        } catch (Exception ex) { MessageBox.Show(ex.ToString(), "Setup failed"); }
    }
}
