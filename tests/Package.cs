using System.Diagnostics;
using Xunit;

static class Package {
    // tests/bin/<configuration>/net10.0/: Setup's build output of the same configuration is the install package.
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    /// <summary>
    /// Four levels up from tests/bin/&lt;configuration&gt;/net10.0/ is the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static readonly string Folder = Path.Combine(Root, "Setup", "bin", Configuration, "net48");

    public static Process Mono(string exe, Action<ProcessStartInfo> setUp) {
        var start = new ProcessStartInfo("mono", exe) { RedirectStandardInput = true, RedirectStandardOutput = true };
        setUp(start);
        return Process.Start(start);
    }

    public static void Exit(Process process) {
        // Kill(true) ends the whole process tree before the test fails.
        if (!process.WaitForExit(60000)) { process.Kill(true); Assert.Fail(process.StartInfo.FileName + " " + process.StartInfo.Arguments + " did not end"); }
    }
}
