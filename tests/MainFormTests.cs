/*
 * Runs MainForm end to end against the patch server that Stage.Serve starts. Each test fills a
 * patch folder and a game folder, serves the patch folder with an args string, shows the form and
 * pumps events until its update ends. It then checks status texts, button states and the files on
 * disk. Controls are reached by index, so reordering MainForm's controls breaks every test here.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DalsaDex;
using Xunit;

// Controls of MainForm: [1] status, [3] detail, [5] "Reparieren", [6] "Spielen".
public class MainFormTests
{
    [Fact]
    public void UpdateDownloadsWhatIsMissingOrDamaged()
    {
        using (var s = new Stage())
        {
            s.AddClient();
            // A subfolder and a space in the name make the update create directories and keep the
            // path whole.
            s.Write(s.Patch, "data/my map.pak", "map data v2");
            s.Write(s.Patch, "readme.txt", "readme v2");
            // The game folder already holds a differing readme, so the update has to overwrite
            // files as well as add them.
            s.Write(s.Game, "readme.txt", "README v1");
            s.Serve("-start");
            using (var f = Stage.Show(new MainForm(s.Game)))
            {
                Assert.Equal("Bereit.", f.Controls[1].Text);
                // The version shown comes from the --version 2.5 that Stage.Serve passes to the
                // server.
                Assert.Equal("Version 2.5", f.Controls[3].Text);
                Assert.True(f.Controls[6].Enabled);
            }
            // Each manifest entry must match the patch copy byte for byte and have a cache line of
            // the form path|size|...|hash; the middle field is not checked.
            var cache = File.ReadAllLines(Path.Combine(s.Game, "launcher.cache"));
            foreach (var e in Manifest.Parse(File.ReadAllText(Path.Combine(s.Patch, "manifest.txt"))).Files)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(s.Patch, e.Path)), File.ReadAllBytes(Path.Combine(s.Game, e.Path)));
                Assert.Contains(cache, l => l.StartsWith(e.Path + "|" + e.Size + "|") && l.EndsWith("|" + e.Hash));
            }
        }
    }

    [Fact]
    public void RepairRechecksWhatTheCacheTrusts()
    {
        using (var s = new Stage())
        {
            s.AddClient();
            s.Write(s.Patch, "data.pak", "good data");
            s.Write(s.Game, "data.pak", "good data");
            s.Serve("-start");
            // Whole seconds: Mono sets a file's time with less precision than it reads it.
            string local = Path.Combine(s.Game, "data.pak");
            // A fixed time lets the file be rewritten later without its cached timestamp changing.
            var mtime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(local, mtime);
            // This first run records data.pak in launcher.cache with this size and time.
            Stage.Show(new MainForm(s.Game)).Dispose();
            // "evil data" has the same 9 characters as "good data", so both the size and the time
            // in the cache still match.
            File.WriteAllText(local, "evil data");
            File.SetLastWriteTimeUtc(local, mtime);
            using (var f = Stage.Show(new MainForm(s.Game)))
            {
                Assert.Equal("Bereit.", f.Controls[1].Text);
                // The normal update goes by the cache and does not notice the changed content.
                Assert.Equal("evil data", File.ReadAllText(local));
                ((Button)f.Controls[5]).PerformClick();
                // The repair runs after the click; Pump waits until button 5 is enabled again and
                // a status is set.
                Stage.Pump(f);
                Assert.Equal("Bereit.", f.Controls[1].Text);
                Assert.Equal("good data", File.ReadAllText(local));
            }
        }
    }

    [Fact]
    public void PlayStartsTheClientAndCloses()
    {
        using (var s = new Stage())
        {
            s.AddClient();
            s.Serve("-play -lang=de");
            var f = Stage.Show(new MainForm(s.Game));
            ((Button)f.Controls[6]).PerformClick();
            // Clicking Spielen disposes the form at once, which is why there is no using here.
            Assert.True(f.IsDisposed);
            string started = Path.Combine(s.Game, "tclient-started.txt");
            // The client runs as its own process, so this polls for up to 300 × 100 ms, about 30
            // s, until both lines are written.
            for (int i = 0; i < 300 && !(File.Exists(started) && File.ReadAllLines(started).Length == 2); i++) Thread.Sleep(100);
            // Line one holds the served args and line two the working directory, which must be the
            // game folder.
            Assert.Equal(new[] { "-play -lang=de", s.Game }, File.ReadAllLines(started));
        }
    }

    [Fact]
    public void UpdateErrorsAreShown()
    {
        using (var s = new Stage())
        {
            // With no files written, the served file list is empty and the update fails.
            s.Serve("-start");
            using (var f = Stage.Show(new MainForm(s.Game)))
            {
                Assert.Equal("Fehler beim Aktualisieren.", f.Controls[1].Text);
                Assert.Equal("Die Dateiliste vom Server ist leer.", f.Controls[3].Text);
                Assert.Equal("Erneut", f.Controls[5].Text);
            }
        }
        using (var s = new Stage())
        {
            // The manifest lacks TClient.exe, the default exe, so the client counts as incomplete
            // and Spielen stays disabled.
            s.Write(s.Patch, "data.pak", "data");
            s.Serve("-start");
            using (var f = Stage.Show(new MainForm(s.Game)))
            {
                Assert.StartsWith("Client unvollstaendig: TClient.exe", f.Controls[1].Text);
                Assert.False(f.Controls[6].Enabled);
            }
        }
    }
}
