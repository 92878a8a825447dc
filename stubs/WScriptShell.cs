// Stand-in for Windows Script Host's WScript.Shell, compiled into SiamSetup.exe only off Windows,
// where CreateObject("WScript.Shell") finds it by its ProgId. Its shortcut is a plain text file of
// Name=value lines in place of a .lnk.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut(path); }
}

public class WScriptShortcut
{
    readonly string path;
    public WScriptShortcut(string path) { this.path = path; }

    public string TargetPath { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }

    // Like the real shortcut, it fails when the folder does not exist.
    public void Save()
    {
        File.WriteAllText(path, "TargetPath=" + TargetPath + "\nArguments=" + Arguments +
            "\nWorkingDirectory=" + WorkingDirectory + "\nIconLocation=" + IconLocation +
            "\nDescription=" + Description + "\n");
    }
}
