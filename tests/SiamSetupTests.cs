/*
 * Runs the built setup executable under mono as a user would, and checks what it prints, copies
 * and records. xUnit makes a new instance for each test, so every test gets its own temp tree with
 * a home folder and a work folder, and Dispose deletes that tree. Start builds the child's
 * environment: HOME points into the temp tree, the stubs folder comes first on PATH, and
 * LOCALAPPDATA is set from localAppData, so a test must change that field before it starts a
 * process. Run waits for the process and returns what the browser stub printed, and Xdotool
 * presses keys in the setup's dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// Runs the built SiamSetup.exe under mono as a user would, each test in its own HOME and working
// folder, with the environment that run.sh sets. One class, so the tests share the X display in turn.
public class SiamSetupTests : IDisposable
{
    const string Game = "https://game-portal.example/play";
    /// <summary>
    /// Four levels up from the test output folder; both Stubs and Setup are resolved from this
    /// root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Stubs = Path.Combine(Root, "stubs");
    static readonly string Setup = Path.Combine(Root, "src/bin/Debug/net48/SiamSetup.exe");

    /// <summary>
    /// This runs as a field initializer, so the folder exists before the constructor builds Home
    /// and Work inside it.
    /// </summary>
    readonly string tmp = Directory.CreateTempSubdirectory("siam").FullName;
    /// <summary>
    /// By default it points at stubs, where the browser lookup finds
    /// Microsoft/Edge/Application/msedge.exe.
    /// </summary>
    string localAppData = Stubs;

    string Home => Path.Combine(tmp, "home");
    string Work => Path.Combine(tmp, "work");
    string Dir => Path.Combine(Home, ".local/share/SiamLegendsOnline");
    string Installed => Path.Combine(Dir, "SiamLegendsOnline.exe");
    string DesktopLnk => Path.Combine(Home, "Desktop/Siam Legends Online.lnk");
    // Mono has no Start Menu folder, so that shortcut lands in the working folder.
    string StartLnk => Path.Combine(Work, "Siam Legends Online.lnk");
    string Entry => Path.Combine(Home,
        ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/siamlegendsonline/values.xml");

    /// <summary>
    /// The Desktop folder must exist beforehand, because the shortcut stub's Save fails when its
    /// folder is missing.
    /// </summary>
    public SiamSetupTests()
    {
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        Directory.CreateDirectory(Work);
    }

    public void Dispose()
    {
        // Only IOException is ignored, so a failed cleanup cannot fail a test.
        try { Directory.Delete(tmp, true); } catch (IOException) { }
    }

    Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Work, RedirectStandardOutput = true };
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        // With these unset, mono's user folders fall back to paths under HOME, which keeps Dir and
        // the desktop inside the temp tree.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["LOCALAPPDATA"] = localAppData;
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi)!;
    }

    // Runs to the end and returns what the browser stand-in printed.
    string Run(string exe, params string[] args)
    {
        using Process p = Start(exe, args);
        // Reading starts before the wait, so the child cannot block on a full pipe while the test
        // waits for it to exit.
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "SiamSetup.exe did not exit");
        Assert.Equal(0, p.ExitCode);
        return output.Result;
    }

    static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using Process p = Process.Start(psi)!;
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(30_000)) p.Kill();
        Assert.Equal(0, p.ExitCode);
        // Trim drops the trailing newline. A search can return several window ids, one per line,
        // and callers take the first.
        return output.Result.Trim();
    }

    /// <summary>
    /// For example, Line("msedge.exe", "u") gives "msedge.exe --app=u --start-maximized\n", the
    /// line printed for one browser launch.
    /// </summary>
    static string Line(string browser, string url) => browser + " --app=" + url + " --start-maximized\n";

    [Fact]
    public void PlayOpensTheFirstUrlAsAnAppWindow()
    {
        // Only the first --url is used, and its quote character comes out percent-encoded as %22.
        string shown = Run(Setup, "--play", "--url=http://localhost:8000/a\"b", "--url=http://localhost:8000/c");

        Assert.Equal(Line("msedge.exe", "http://localhost:8000/a%22b"), shown);
    }

    [Fact]
    public void PlayPrefersEdgeToChrome()
    {
        // This starts from an empty folder, so at first only the chrome copy can be found.
        localAppData = Path.Combine(tmp, "apps");
        string edge = Path.Combine(Stubs, "Microsoft/Edge/Application/msedge.exe");
        Directory.CreateDirectory(Path.Combine(localAppData, "Google/Chrome/Application"));
        // The copy is the same stub as msedge.exe, yet the expected line names chrome.exe, so the
        // printed name follows the file that was launched.
        File.Copy(edge, Path.Combine(localAppData, "Google/Chrome/Application/chrome.exe"));

        Assert.Equal(Line("chrome.exe", Game), Run(Setup, "--play"));

        Directory.CreateDirectory(Path.Combine(localAppData, "Microsoft/Edge/Application"));
        File.Copy(edge, Path.Combine(localAppData, "Microsoft/Edge/Application/msedge.exe"));

        Assert.Equal(Line("msedge.exe", Game), Run(Setup, "--play"));
    }

    [Fact]
    public void QuietInstallCopiesItselfAndWritesShortcutsAndEntry()
    {
        // A quiet install launches no browser, so nothing is printed.
        Assert.Equal("", Run(Setup, "--quiet"));

        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Installed));
        foreach (string lnk in new[] { DesktopLnk, StartLnk })
        {
            string[] fields = File.ReadAllLines(lnk);
            Assert.Contains("TargetPath=" + Installed, fields);
            Assert.Contains("WorkingDirectory=" + Dir, fields);
            // The ",0" suffix selects the first icon in the installed executable.
            Assert.Contains("IconLocation=" + Installed + ",0", fields);
        }
        // Mono's file registry stores each value as a value element with a name attribute.
        // ToDictionary would throw if a name appeared twice.
        var values = XDocument.Load(Entry).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("Siam Legends Online", values["DisplayName"]);
        Assert.Equal(Dir, values["InstallLocation"]);
        Assert.Equal("\"" + Installed + "\" --uninstall", values["UninstallString"]);
        // The size is in whole KiB, rounded down; 150000 bytes gives 146.
        Assert.Equal((new FileInfo(Installed).Length / 1024).ToString(), values["EstimatedSize"]);
        Assert.Equal("1", values["NoModify"]);
        Assert.Equal("1", values["NoRepair"]);
    }

    [Fact]
    public void InstalledCopyPlaysAndReinstallsOverItself()
    {
        Run(Setup, "--quiet");

        // With no arguments, the installed copy plays the default URL.
        Assert.Equal(Line("msedge.exe", Game), Run(Installed));

        Run(Installed, "--quiet");
        // Reinstalling from the installed copy onto itself must still leave an exact byte copy.
        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Installed));
    }

    [Fact]
    public async Task SetupDialogInstallsThenPlaysThenCloses()
    {
        using Process p = Start(Setup);
        // --sync waits until a visible window with this title exists.
        string window = Xdotool("search", "--sync", "--onlyvisible", "--name", "Siam Legends Online").Split('\n')[0];
        Xdotool("windowfocus", "--sync", window);
        // Return triggers the default button, which installs the game and then launches the
        // browser.
        Xdotool("key", "Return");

        // Only the first line is read, because the dialog is still open and the process has not
        // exited.
        string? line = await p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(Line("msedge.exe", Game), line + "\n");
        Assert.True(File.Exists(Installed));

        // A second Return closes the dialog.
        Xdotool("key", "Return");
        Assert.True(p.WaitForExit(30_000), "the dialog did not close");
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void QuietUninstallRemovesShortcutsEntryAndThenTheFolder()
    {
        Run(Setup, "--quiet");

        using Process p = Start(Installed, "--uninstall", "--quiet");
        Assert.True(p.WaitForExit(60_000), "SiamSetup.exe did not exit");
        Assert.Equal(0, p.ExitCode);
        Assert.False(File.Exists(DesktopLnk));
        Assert.False(File.Exists(StartLnk));
        // The whole uninstall key folder is removed, not just its values file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Entry)));

        // The folder can still exist right after the process exits, so this polls for up to ten
        // seconds (100 × 100 ms).
        for (int i = 0; i < 100 && Directory.Exists(Dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(Dir));
    }

    [Fact]
    public void UninstallAsksThenRemovesTheFolderOnlyAfterItsLastMessage()
    {
        Run(Setup, "--quiet");

        using Process p = Start(Installed, "--uninstall");
        // Return answers the question, and later the done message, with its default button.
        void Answer()
        {
            Xdotool("windowfocus", "--sync",
                Xdotool("search", "--sync", "--onlyvisible", "--name", "Siam Legends Online").Split('\n')[0]);
            Xdotool("key", "Return");
        }
        Answer();
        // The shortcuts are removed after the question is answered, so this polls for up to ten
        // seconds.
        for (int i = 0; i < 100 && File.Exists(DesktopLnk); i++) Thread.Sleep(100);
        Assert.False(File.Exists(DesktopLnk));

        // The done message stays up longer than the helper's wait; the exe is still running.
        Thread.Sleep(3000);
        // While the done message is open, the install folder must still be there.
        Assert.True(Directory.Exists(Dir));
        Answer();
        Assert.True(p.WaitForExit(30_000), "SiamSetup.exe did not exit");

        // The folder goes away only after the process exits, so this polls again for up to ten
        // seconds.
        for (int i = 0; i < 100 && Directory.Exists(Dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(Dir));
    }
}
