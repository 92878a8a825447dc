// Installer + thin client (no Inno Setup / NSIS dependency).
// Two behaviours from one exe:
//
//   SiamSetup.exe            → asks, copies itself, writes shortcuts and the
//                              uninstall entry, then offers to play.
//   %LOCALAPPDATA%\SiamLegendsOnline\SiamLegendsOnline.exe (same exe, INSTALLED)
//                            → opens the site as an app window (edge/chrome
//                              --app), so the player sees a game, not a page.
//
// The game itself is a web page, so this shell only opens it.
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// One executable acts as installer, uninstaller and game launcher, and Main picks the role from
/// its arguments and from whether it is running from the install path. Install copies the running
/// exe into a per-user folder under local application data. It then writes desktop and Start-menu
/// shortcuts to that copy and records an uninstall entry under HKCU whose UninstallString runs the
/// copy with --uninstall. Started from that copy, or with --play, the exe calls Play, which finds a
/// browser and opens the URL as an app window. Uninstall removes the shortcuts and the registry
/// entry, then leaves deleting the folder to a delayed cmd process.
/// </summary>
static class SiamSetup
{
    const string NAME = "Siam Legends Online";
    const string URL  = "https://game-portal.example/play";
    const string KEY  = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SiamLegendsOnline";

    // The exe currently running. After install it IS the installed client.
    static string Self { get { return Assembly.GetExecutingAssembly().Location; } }

    static string Url(string[] a)
    {
        foreach (string x in a)
            if (x.StartsWith("--url=")) return x.Substring(6);
        return URL;
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;

        // --uninstall is checked before --quiet, so the two together uninstall without prompts,
        // while --quiet alone installs silently and returns without showing the form or opening
        // the game.
        if (Array.IndexOf(args, "--uninstall") >= 0) { Uninstall(quiet); return; }
        if (quiet) { Install(); return; }

        // Full paths are compared case-insensitively because Windows paths are case-insensitive; a
        // match means this process is the installed copy, so it launches the game instead of
        // showing setup.
        bool installed = string.Equals(Path.GetFullPath(Self), Path.GetFullPath(Exe),
            StringComparison.OrdinalIgnoreCase);
        if (installed || Array.IndexOf(args, "--play") >= 0)
        {
            Play(Url(args));
            return;
        }

        // The setup window is reached only by a run that is not installed and has no --play,
        // --quiet or --uninstall.
        Application.Run(new SetupForm(Url(args)));
    }

    // A chromeless app window in Edge or Chrome; when neither is found the
    // default browser opens the page.
    static string Browser()
    {
        // Edge is tried before Chrome; for each one, the App Paths entry in HKCU and then HKLM is
        // checked first, then the default install folders under Program Files (x86), Program Files
        // and local app data.
        string[] names = { "msedge.exe", "chrome.exe" };
        foreach (string n in names)
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var k = hive.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + n))
            {
                // The key's default value holds the exe path and may be quoted, so quotes are
                // trimmed both for the existence check and in the returned path.
                string p = k == null ? null : k.GetValue("") as string;
                if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"')))
                    return p.Trim('"');
            }
            foreach (string env in new[] { "ProgramFiles(x86)", "ProgramFiles", "LOCALAPPDATA" })
            {
                string root = Environment.GetEnvironmentVariable(env);
                if (string.IsNullOrEmpty(root)) continue;
                string p = n == "msedge.exe"
                    ? Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe")
                    : Path.Combine(root, @"Google\Chrome\Application\chrome.exe");
                if (File.Exists(p)) return p;
            }
        }
        // Null makes Play fall back to letting the shell open the URL.
        return null;
    }

    static void Play(string url)
    {
        string browser = Browser();
        try
        {
            // Quotes in the URL become %22 so they cannot close the quoted --app argument early;
            // UseShellExecute false starts the browser exe directly.
            if (browser != null)
                Process.Start(new ProcessStartInfo(browser,
                    "--app=\"" + url.Replace("\"", "%22") + "\" --start-maximized") { UseShellExecute = false });
            else
                Process.Start(url);
        }
        catch (Exception e)
        {
            // A failure to start the browser or the URL handler is shown in an error box instead
            // of ending the process with an exception.
            MessageBox.Show("เปิดเกมไม่ได้: " + e.Message, NAME,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // WScript.Shell writes the .lnk file without IShellLink COM interop.
    static void Shortcut(string path, string target, string args)
    {
        // Late binding through dynamic reaches the COM object's CreateShortcut and shortcut
        // properties without an interop assembly; the ,0 suffix on IconLocation selects the first
        // icon in the exe.
        dynamic sh = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic lnk = sh.CreateShortcut(path);
        lnk.TargetPath = target;
        lnk.Arguments = args;
        lnk.WorkingDirectory = Path.GetDirectoryName(target);
        lnk.IconLocation = target + ",0";
        lnk.Description = NAME;
        lnk.Save();
    }

    static string DesktopLnk
    {
        get
        {
            string desktop = Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(desktop, NAME + ".lnk");
        }
    }

    static string StartLnk
    {
        get
        {
            string programs = Environment.GetFolderPath(
                Environment.SpecialFolder.Programs);
            return Path.Combine(programs, NAME + ".lnk");
        }
    }

    /// <summary>
    /// Dir and Exe are computed once per process; Main compares against Exe, Install writes into
    /// both, and Uninstall removes Dir.
    /// </summary>
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SiamLegendsOnline");
    static readonly string Exe = Path.Combine(Dir, "SiamLegendsOnline.exe");

    public static void Install()
    {
        Directory.CreateDirectory(Dir);
        // The copy is skipped when already running from Exe, because copying a file onto itself
        // fails; the true flag overwrites an older installed copy.
        if (!string.Equals(Path.GetFullPath(Self), Path.GetFullPath(Exe),
            StringComparison.OrdinalIgnoreCase))
            File.Copy(Self, Exe, true);

        // Both shortcuts pass no arguments, so they start the installed copy, which Main sends
        // straight to Play.
        Shortcut(DesktopLnk, Exe, "");
        Shortcut(StartLnk,   Exe, "");

        // CreateSubKey opens the key if it already exists, so reinstalling overwrites the same
        // entry instead of adding a second one.
        using (var k = Registry.CurrentUser.CreateSubKey(KEY))
        {
            k.SetValue("DisplayName",     NAME);
            k.SetValue("DisplayIcon",     Exe + ",0");
            k.SetValue("DisplayVersion",  "1.0.0");
            k.SetValue("Publisher",       NAME);
            k.SetValue("URLInfoAbout",    URL);
            k.SetValue("InstallLocation", Dir);
            k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, so a 512,000-byte exe gives 500; it is read after the
            // copy step, when Exe exists.
            k.SetValue("EstimatedSize",
                (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
        }
    }

    static void Uninstall(bool quiet)
    {
        // Without --quiet, any answer other than Yes cancels before anything is removed.
        if (!quiet && MessageBox.Show("ถอนการติดตั้ง " + NAME + " ?\n" +
                "ตัวละครและของในเกมยังอยู่ครบ (เก็บบนเซิร์ฟเวอร์)",
                NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Each removal swallows its own errors so a missing or locked item does not stop the rest;
        // passing false to DeleteSubKeyTree avoids an exception when the key is absent.
        foreach (string f in new[] { DesktopLnk, StartLnk })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(KEY, false); } catch { }

        if (!quiet)
            MessageBox.Show("ถอนการติดตั้งเรียบร้อย", NAME,
                MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The exe cannot delete itself while running: hand the directory to a
        // detached cmd that waits for us to exit.
        try
        {
            // The cmd gets 2 seconds before rmdir so this process, which exits right after
            // starting it, is gone first.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch { }
    }

    /// <summary>
    /// Setup window for a plain first run; the done flag turns the main button from an install
    /// button into a close button.
    /// </summary>
    class SetupForm : Form
    {
        readonly Label msg;
        readonly Button go;
        readonly CheckBox play;
        bool done;

        public SetupForm(string url)
        {
            Text            = "ติดตั้ง " + NAME;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(440, 250);
            BackColor       = Color.FromArgb(26, 13, 10);
            ForeColor       = Color.FromArgb(243, 230, 196);
            Font            = new Font("Leelawadee UI", 10f);
            // If the exe's icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(SiamSetup.Self); } catch { }

            var logo = new PictureBox
            {
                Image    = Icon == null ? null : new Icon(Icon, 96, 96).ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds   = new Rectangle(24, 28, 96, 96)
            };
            var title = new Label
            {
                Text = NAME, Font = new Font("Leelawadee UI", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(242, 193, 78), AutoSize = true,
                Location = new Point(136, 34)
            };
            msg = new Label
            {
                Text = "เกม MMORPG ธีมไทย\n" +
                       "ติดตั้งแล้วจะมีไอคอนบนเดสก์ท็อปและเมนูเริ่ม\n" +
                       "ตัวเกมอัปเดตเองทุกครั้งที่เข้าเล่น",
                AutoSize = false, Bounds = new Rectangle(136, 72, 290, 70)
            };
            play = new CheckBox
            {
                Text = "เปิดเกมหลังติดตั้ง", Checked = true, AutoSize = true,
                Location = new Point(136, 150), ForeColor = ForeColor
            };
            go = new Button
            {
                Text = "ติดตั้ง", Bounds = new Rectangle(136, 190, 150, 40),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(242, 193, 78),
                ForeColor = Color.FromArgb(58, 26, 6),
                Font = new Font("Leelawadee UI", 11f, FontStyle.Bold)
            };
            go.FlatAppearance.BorderSize = 0;
            Button cancel = new Button
            {
                Text = "ยกเลิก", Bounds = new Rectangle(296, 190, 120, 40),
                FlatStyle = FlatStyle.Flat, ForeColor = ForeColor
            };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(242, 193, 78);

            cancel.Click += delegate { Close(); };
            go.Click += delegate
            {
                // After a successful install the same button only closes the form.
                if (done) { Close(); return; }
                // The button stays disabled while Install runs on the UI thread and is re-enabled
                // afterwards, whether Install succeeded or failed.
                go.Enabled = false;
                Cursor = Cursors.WaitCursor;
                try
                {
                    SiamSetup.Install();
                    done = true;
                    msg.Text = "ติดตั้งเรียบร้อย!\nเปิดเกมได้จากไอคอน \"" + NAME +
                               "\"\nบนเดสก์ท็อปหรือเมนูเริ่ม";
                    go.Text = "เสร็จสิ้น";
                    cancel.Visible = false;
                    // The game opens only after Install succeeds; on failure the catch shows the
                    // error text, done stays false, and the next click retries the install.
                    if (play.Checked) SiamSetup.Play(url);
                    play.Visible = false;
                }
                catch (Exception e)
                {
                    msg.Text = "ติดตั้งไม่สำเร็จ: " + e.Message;
                }
                go.Enabled = true;
                Cursor = Cursors.Default;
            };

            // Enter presses the install button, or the finish button once installing is done.
            AcceptButton = go;
            Controls.AddRange(new Control[] { logo, title, msg, play, go, cancel });
        }
    }
}
