/*
 * Calls Program's private static members by reflection: Install, with a timer answering its
 * dialog, then IsInstalled, DefaultInstallDir and KnownInstall. Each test gets a fresh temp
 * folder, with XDG_DATA_HOME pointed inside it so that the default folder lands there. Dispose
 * clears both.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DalsaDex;
using Xunit;

// Program's install jobs, with the default folder (LocalApplicationData) under XDG_DATA_HOME.
public class ProgramTests : IDisposable
{
    readonly string tmp = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    readonly string dir;
    /// <summary>
    /// Reading LauncherName itself keeps the expected file name in step with Program.
    /// </summary>
    static readonly string name = (string)typeof(Program).GetField("LauncherName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public ProgramTests()
    {
        dir = Path.Combine(tmp, "custom");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(tmp, "data"));
    }

    static object Call(string name, params object[] args)
    {
        return typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    // Program.Install, with the install dialog answered: our folder typed in, "Installieren" clicked.
    string Install()
    {
        // This is a Windows Forms timer, so it ticks on the UI thread while Install's dialog is
        // open and can reach the form.
        var t = new Timer();
        t.Interval = 50;
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
            {
                if (!(f is InstallForm)) continue;
                // The timer stops before the click so the dialog is answered only once.
                t.Stop();
                f.Controls[2].Text = dir;
                ((Button)f.Controls[7]).PerformClick();
                break;
            }
        };
        t.Start();
        return (string)Call("Install");
    }

    [Fact]
    public void InstallCopiesTheLauncherAndLeavesAPointer()
    {
        Assert.Equal(dir, Install());
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(dir, name)));
        Assert.True((bool)Call("IsInstalled", dir));
        // Some file in the default folder must hold the chosen folder's path.
        Assert.Contains(Directory.GetFiles((string)Call("DefaultInstallDir")), f => File.ReadAllText(f) == dir);
    }

    [Fact]
    public void KnownInstallFollowsThePointerToAnInstalledFolder()
    {
        Install();
        Assert.Equal(dir, Call("KnownInstall"));
        // Once only the launcher is left, KnownInstall returns null, so a pointer alone is not
        // enough.
        foreach (string f in Directory.GetFiles(dir)) if (Path.GetFileName(f) != name) File.Delete(f);
        Assert.Null(Call("KnownInstall"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(tmp, true); } catch { }
    }
}
