/*
 * Drives the setup program's test install and test upgrade modes, and the installed uninstaller,
 * under mono. The tests check which files are laid out or removed, the exit codes, and which files
 * survive. Install creates a fresh copy in a new uniquely named temp folder for each test that
 * needs one.
 */
using System.Diagnostics;
using Xunit;

public class SetupTests {
    /// <summary>
    /// The files every install must contain and the quiet uninstall must remove.
    /// </summary>
    static readonly string[] Known = ["LiteCAD-DXF.exe", "Uninstall.exe", "THIRD-PARTY-NOTICES.txt", "web/index.html"];

    /// <summary>
    /// The Guid makes a name that does not exist yet. The prefix is what --test-install expects, as
    /// the refused cases below show.
    /// </summary>
    static string TestFolder() => Path.Combine(Path.GetTempPath(), "LiteCAD-Setup-Test-" + Guid.NewGuid().ToString("N"));

    static string Install() {
        string folder = TestFolder();
        Assert.Equal(0, Mono.Run(Mono.Setup, "--test-install", folder));
        return folder;
    }

    [Fact]
    public void TestInstall_LaysOutTheApp_OnlyIntoANewPrefixedFolderUnderTemp() {
        string folder = Install();
        foreach (string name in Known) Assert.True(File.Exists(Path.Combine(folder, name)), name);
        // Refused with 1 in three cases: the folder just installed, which now exists; a prefixed
        // folder nested inside an install; and a temp folder that lacks the LiteCAD-Setup-Test-
        // prefix.
        Assert.Equal(1, Mono.Run(Mono.Setup, "--test-install", folder));
        Assert.Equal(1, Mono.Run(Mono.Setup, "--test-install", Path.Combine(folder, "web", "LiteCAD-Setup-Test-nested")));
        Assert.Equal(1, Mono.Run(Mono.Setup, "--test-install", Path.Combine(Path.GetTempPath(), "LiteCAD-" + Guid.NewGuid().ToString("N"))));
    }

    [Fact]
    public void TestUpgrade_LaysInstallAnew_RefusesHigherOrUnreadableVersion() {
        string folder = Install(), notices = Path.Combine(folder, "THIRD-PARTY-NOTICES.txt"), app = Path.Combine(folder, "LiteCAD-DXF.exe");
        File.WriteAllText(notices, "changed");
        Assert.Equal(0, Mono.Run(Mono.Setup, "--test-upgrade", folder));
        Assert.NotEqual("changed", File.ReadAllText(notices));
        // After a successful upgrade, no temp folder named after the install followed by a hyphen
        // is left behind.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(folder) + "-*"));
        File.Copy(Mono.Setup, app, true); // its file version is the SDK's 1.0.0.0
        File.WriteAllText(notices, "changed");
        // Refused with 1, and the app bytes and the changed notices both stay as they were.
        Assert.Equal(1, Mono.Run(Mono.Setup, "--test-upgrade", folder));
        Assert.Equal(File.ReadAllBytes(Mono.Setup), File.ReadAllBytes(app));
        // A file with no readable version must also be refused, leaving both files untouched.
        File.WriteAllText(app, "not a program");
        Assert.Equal(1, Mono.Run(Mono.Setup, "--test-upgrade", folder));
        Assert.Equal("not a program", File.ReadAllText(app));
        Assert.Equal("changed", File.ReadAllText(notices));
    }

    [Fact]
    public void UninstallQuiet_RemovesKnownFilesAndEmptiedFolders_KeepsUserFiles() {
        string home = Mono.NewHome(), target = Path.Combine(home, "share/SolreNex/LiteCAD-DXF");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(Install(), target);
        string drawing = Path.Combine(target, "web/drawing.dxf");
        // A user file that is not in Known must survive, so web stays while the emptied web/assets
        // is removed.
        File.WriteAllText(drawing, "0\nEOF\n");
        Assert.Equal(0, Mono.RunIn(home, Path.Combine(target, "Uninstall.exe"), "--uninstall-quiet"));
        // The uninstaller returns 0 before the files are gone, so this polls every 200 ms for up
        // to 30 seconds.
        for (var clock = Stopwatch.StartNew(); Known.Any(name => File.Exists(Path.Combine(target, name))) && clock.ElapsedMilliseconds < 30000; Thread.Sleep(200)) { }
        foreach (string name in Known) Assert.False(File.Exists(Path.Combine(target, name)), name);
        Assert.False(Directory.Exists(Path.Combine(target, "web/assets")));
        Assert.True(File.Exists(drawing));
    }

    [Fact]
    public void UninstallQuiet_WhenItsWorkerFails_ShowsNoMessageBox() {
        string home = Mono.NewHome(), installed = Install(), target = Path.Combine(home, "share/SolreNex/LiteCAD-DXF");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.CreateSymbolicLink(target, installed); // the worker refuses a linked folder; a box would fail or wait here
        // Empty stderr from the run and every process it started means no message box was
        // attempted and nothing was reported.
        Assert.Equal("", Mono.ErrorsIn(home, Path.Combine(installed, "Uninstall.exe"), "--uninstall-quiet"));
        // The install behind the link is left intact.
        Assert.True(File.Exists(Path.Combine(installed, "LiteCAD-DXF.exe")));
    }

    /// <summary>
    /// Any unrecognised argument must make setup exit with 2.
    /// </summary>
    [Fact]
    public void UnrecognisedArguments_Exit2() => Assert.Equal(2, Mono.Run(Mono.Setup, "--install-everything"));
}
