using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

// The tests share environment variables and one display: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Folders, the stand-in patch server from stubs/ and the pumping of a shown form.
class Stage : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Patch, Game;
    Process server;

    public Stage()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Patch = Path.Combine(tmp, "patch");
        Game = Path.Combine(tmp, "game");
        Directory.CreateDirectory(Patch);
        Directory.CreateDirectory(Game);
    }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public void Write(string dir, string rel, string text)
    {
        string f = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, text);
    }

    public void AddClient()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TClient.exe"), Path.Combine(Patch, "TClient.exe"));
    }

    // Writes the manifest, serves the patch folder and points the launcher at it.
    public void Serve(string args)
    {
        var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "patch-server.py") + "\" \"" + Patch + "\" 0 --version 2.5 \"--args=" + args + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        server = Process.Start(psi);
        server.ErrorDataReceived += delegate { };
        server.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("LAUNCHER_PATCH_URL", server.StandardOutput.ReadLine());
    }

    // Shows the form and pumps events until the update that Shown starts is done.
    public static Form Show(Form f)
    {
        f.Show();
        return Pump(f);
    }

    public static Form Pump(Form f)
    {
        var start = DateTime.UtcNow;
        while (!(f.Controls[5].Enabled && f.Controls[1].Text.Length > 0))
        {
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(60), "update did not end");
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
        return f;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_PATCH_URL", null);
        if (server != null) { server.Kill(); server.WaitForExit(); }
        try { Directory.Delete(Path.GetDirectoryName(Patch), true); } catch { }
    }
}
