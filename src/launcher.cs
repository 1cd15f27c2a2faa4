/*
 * Picks a game folder, keeps every file listed by the patch server's manifest in sync with it,
 * then launches the client. Main uses the running executable's folder if it carries the marker
 * file. Otherwise it uses an install recorded in the per-user default folder, or runs InstallForm
 * to create one. MainForm then starts UpdateWorker on a background thread. The worker downloads
 * and parses the manifest, checks each file by size and SHA-256 with help from a hash cache,
 * downloads files that are missing or different, and enables Play only if the client executable
 * exists. The worker and the UI thread share the busy flag, and the worker touches controls only
 * through Ui.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 4Story - Launcher mit Selbstreparatur.
// Liest /patch/manifest.txt, prueft jede Datei per SHA-256, laedt nur das fehlende/abweichende
// herunter und startet die TClient.exe. Beim ersten Start installiert es sich in einen
// waehlbaren Ordner.

namespace DalsaDex
{
    /// <summary>
    /// One "file" line of the manifest: Hash is lowercase hex SHA-256, Size is in bytes, and Path
    /// is relative to the game folder and uses forward slashes.
    /// </summary>
    class Entry { public string Hash; public long Size; public string Path; }

    class Manifest
    {
        public string Version = "";
        public string Exe = "TClient.exe";
        public string Args = "";
        public List<Entry> Files = new List<Entry>();

        /// <summary>
        /// Keywords are matched case-sensitively and need a trailing space, and unknown lines are
        /// ignored. A repeated version, exe or args line overwrites the earlier one. Example: "file
        /// ab12 1024 data/my map.pak" gives Hash "ab12", Size 1024, Path "data/my map.pak". A
        /// non-numeric size makes long.Parse throw, and UpdateWorker's catch reports that.
        /// </summary>
        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            // Removing CR lets CRLF and LF manifests both split on newline.
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("version ")) m.Version = line.Substring(8).Trim();
                else if (line.StartsWith("exe ")) m.Exe = line.Substring(4).Trim();
                else if (line.StartsWith("args ")) m.Args = line.Substring(5).Trim();
                else if (line.StartsWith("file "))
                {
                    // Limiting the split to three parts keeps any spaces inside the path.
                    var p = line.Substring(5).Split(new char[] { ' ' }, 3);
                    // File lines with fewer than three fields are skipped.
                    if (p.Length == 3)
                    {
                        var e = new Entry();
                        // Lowercasing makes the hash comparable with Sha256File's "x2" output.
                        e.Hash = p[0].ToLowerInvariant();
                        e.Size = long.Parse(p[1]);
                        e.Path = p[2];
                        // A path containing ".." or a rooted path is dropped without any message,
                        // so it can never be checked or downloaded.
                        if (!e.Path.Contains("..") && !Path.IsPathRooted(e.Path)) m.Files.Add(e);   // niemals aus dem Spielordner raus
                    }
                }
            }
            return m;
        }
    }

    class MainForm : Form
    {
        // LAUNCHER_PATCH_URL, when set, points the launcher at another patch server.
        static string BaseUrl { get { return Environment.GetEnvironmentVariable("LAUNCHER_PATCH_URL") ?? "https://game.example/patch/"; } }
        const string PortalUrl = "https://game.example/";
        const string CacheName = "launcher.cache";

        /// <summary>
        /// Every manifest path and the cache file are resolved against this folder.
        /// </summary>
        string gameDir;
        /// <summary>
        /// Set by the worker and read by StartGame, which can only run once the worker has enabled
        /// Play after setting it.
        /// </summary>
        Manifest manifest;
        Label status, detail;
        ProgressBar bar;
        Button startBtn, repairBtn;
        LinkLabel portal;
        /// <summary>
        /// Read on the UI thread (StartUpdate, FormClosing) and cleared by the worker in its
        /// finally block, hence volatile.
        /// </summary>
        volatile bool busy;

        public MainForm(string dir)
        {
            gameDir = dir;
            Text = "4Story Launcher";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(520, 190);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label();
            title.Text = "4Story";
            title.Font = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold);
            title.SetBounds(16, 10, 300, 40);
            Controls.Add(title);

            status = new Label();
            status.Font = new System.Drawing.Font("Segoe UI", 10f);
            status.SetBounds(18, 58, 484, 22);
            Controls.Add(status);

            bar = new ProgressBar();
            bar.SetBounds(18, 84, 484, 22);
            // A range of 1000 lets SetBar show progress in tenths of a percent.
            bar.Maximum = 1000;
            Controls.Add(bar);

            detail = new Label();
            detail.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            detail.ForeColor = System.Drawing.Color.DimGray;
            detail.SetBounds(18, 110, 484, 18);
            Controls.Add(detail);

            portal = new LinkLabel();
            portal.Text = "Account anlegen / verwalten";
            portal.SetBounds(18, 152, 200, 20);
            portal.LinkClicked += delegate { try { System.Diagnostics.Process.Start(PortalUrl); } catch { } };
            Controls.Add(portal);

            repairBtn = new Button();
            repairBtn.Text = "Reparieren";
            repairBtn.SetBounds(300, 144, 95, 32);
            repairBtn.Click += delegate { StartUpdate(true); };
            Controls.Add(repairBtn);

            startBtn = new Button();
            startBtn.Text = "Spielen";
            startBtn.Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
            startBtn.SetBounds(405, 144, 97, 32);
            startBtn.Enabled = false;
            startBtn.Click += delegate { StartGame(); };
            Controls.Add(startBtn);
            AcceptButton = startBtn;

            // Downloads write to ".part" files and checked or downloaded hashes are cached, so
            // after a restart, finished files pass the check and only the rest are fetched again.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (busy && MessageBox.Show(this, "Der Download laeuft noch. Trotzdem beenden?\nBeim naechsten Start geht es weiter.",
                        "4Story", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    e.Cancel = true;
            };
            // The first check runs with full=false, so it can reuse cached hashes.
            Shown += delegate { StartUpdate(false); };
        }

        /// <summary>
        /// Controls may only be touched on their own thread. BeginInvoke queues the action without
        /// blocking the worker. Calls after disposal, and exceptions raised while the form is
        /// closing, are dropped.
        /// </summary>
        void Ui(Action a)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
        }
        void SetStatus(string s, string d) { Ui(delegate { status.Text = s; detail.Text = d ?? ""; }); }
        /// <summary>
        /// Clamps the fraction to the bar's range: f=0.4567 gives 456, and f=1.2 gives 1000.
        /// </summary>
        void SetBar(double f) { Ui(delegate { bar.Value = Math.Max(0, Math.Min(1000, (int)(f * 1000))); }); }

        /// <summary>
        /// Callers are the Shown handler and button clicks, all on the UI thread. full=true comes
        /// from the repair button and discards the cache, so every file is hashed again.
        /// </summary>
        void StartUpdate(bool full)
        {
            if (busy) return;
            busy = true;
            startBtn.Enabled = false;
            repairBtn.Enabled = false;
            // A background thread does not keep the process alive once the form has closed.
            new Thread(delegate() { UpdateWorker(full); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Used only for the manifest download. The no-cache header asks intermediaries for a fresh
        /// copy.
        /// </summary>
        static WebClient NewClient()
        {
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "4Story-Launcher/1.0";
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        /// <summary>
        /// Escapes each path segment but keeps the slashes: "data/my map.pak" becomes BaseUrl +
        /// "data/my%20map.pak". BaseUrl is concatenated directly, so it needs a trailing slash, as
        /// the default has.
        /// </summary>
        static string UrlFor(string rel)
        {
            var parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return BaseUrl + string.Join("/", parts);
        }

        /// <summary>
        /// Streams the file through a 1 MiB buffer and returns 64 lowercase hex characters, the
        /// form Entry.Hash uses.
        /// </summary>
        static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Cache: Pfad|Groesse|LetzteAenderungUTC|Hash  -> spart das Neu-Hashen unveraenderter Dateien
        Dictionary<string, string[]> LoadCache()
        {
            // Keys ignore case, like Windows paths. A missing file yields an empty dictionary,
            // lines without exactly four fields are skipped, and a later line for the same path
            // wins.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string f = Path.Combine(gameDir, CacheName);
            if (!File.Exists(f)) return d;
            foreach (string l in File.ReadAllLines(f, Encoding.UTF8))
            {
                var p = l.Split('|');
                if (p.Length == 4) d[p[0]] = p;
            }
            return d;
        }
        /// <summary>
        /// Rewrites the whole file from the dictionary, without a BOM. If the write fails, the
        /// previous cache file stays as it was.
        /// </summary>
        void SaveCache(Dictionary<string, string[]> d)
        {
            var lines = new List<string>();
            foreach (string[] p in d.Values) lines.Add(string.Join("|", p));
            try { File.WriteAllLines(Path.Combine(gameDir, CacheName), lines.ToArray(), new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Phase one checks every listed file and collects those that need downloading. Phase two
        /// downloads them with retries. Any exception ends the run with an error status. The
        /// finally block always clears busy, so the buttons can start another run.
        /// </summary>
        void UpdateWorker(bool full)
        {
            try
            {
                SetStatus("Verbinde mit dem Server ...", BaseUrl);
                SetBar(0);
                string mtext;
                using (var wc = NewClient()) { wc.Encoding = Encoding.UTF8; mtext = wc.DownloadString(BaseUrl + "manifest.txt"); }
                manifest = Manifest.Parse(mtext);
                // An empty list counts as an error, which keeps Play disabled.
                if (manifest.Files.Count == 0) throw new Exception("Die Dateiliste vom Server ist leer.");

                // A full repair starts from an empty cache. The fresh hashes it computes are still
                // saved afterwards.
                var cache = full ? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) : LoadCache();
                // 1) alles pruefen
                var need = new List<Entry>();
                long total = 0;
                int n = 0;
                foreach (Entry e in manifest.Files)
                {
                    // Progress is reported every 25 files; for 1000 files that is 40 updates.
                    if (++n % 25 == 0)
                    {
                        SetStatus("Pruefe Dateien ...", n + " / " + manifest.Files.Count);
                        SetBar((double)n / manifest.Files.Count);
                    }
                    // Manifest slashes become Windows separators.
                    string local = Path.Combine(gameDir, e.Path.Replace('/', '\\'));
                    var fi = new FileInfo(local);
                    bool ok = false;
                    // A missing file or one with the wrong size is queued without hashing.
                    if (fi.Exists && fi.Length == e.Size)
                    {
                        string mtime = fi.LastWriteTimeUtc.Ticks.ToString();
                        string[] c;
                        // A cached hash is trusted only if both size and last-write ticks still
                        // match. Any edit changes the ticks, which forces a rehash, and the new
                        // result replaces the cache entry.
                        if (cache.TryGetValue(e.Path, out c) && c[1] == e.Size.ToString() && c[2] == mtime)
                            ok = (c[3] == e.Hash);
                        else
                        {
                            string h = Sha256File(local);
                            cache[e.Path] = new string[] { e.Path, e.Size.ToString(), mtime, h };
                            ok = (h == e.Hash);
                        }
                    }
                    // total sums the sizes of queued files and is the denominator for download
                    // progress.
                    if (!ok) { need.Add(e); total += e.Size; }
                }
                // Saving here keeps the new hashes even if the download phase fails.
                SaveCache(cache);

                // 2) Nachladen (mit Wiederholung)
                long doneBytes = 0;
                int doneFiles = 0;
                // One 64 KiB buffer is reused for every file and attempt.
                var buf = new byte[1 << 16];
                // Set once for the whole phase, so the displayed speed is the average across all
                // files.
                var t0 = DateTime.UtcNow;
                foreach (Entry e in need)
                {
                    doneFiles++;
                    string local = Path.Combine(gameDir, e.Path.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    // Writing to ".part" first means an interrupted download never replaces the
                    // existing file.
                    string part = local + ".part";

                    string lastErr = null;
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        // Reset per attempt, so a retry counts its bytes from zero.
                        long got = 0;
                        try
                        {
                            var req = (HttpWebRequest)WebRequest.Create(UrlFor(e.Path));
                            req.UserAgent = "4Story-Launcher/1.0";
                            req.Timeout = 30000;
                            req.ReadWriteTimeout = 60000;
                            // FileMode.Create truncates any leftover ".part" from an earlier run
                            // or attempt.
                            using (var resp = req.GetResponse())
                            using (var rs = resp.GetResponseStream())
                            using (var ws = new FileStream(part, FileMode.Create, FileAccess.Write))
                            {
                                var last = DateTime.MinValue;
                                int r;
                                while ((r = rs.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ws.Write(buf, 0, r);
                                    got += r;
                                    // Throttles UI updates to about five per second.
                                    if ((DateTime.UtcNow - last).TotalMilliseconds > 200)
                                    {
                                        last = DateTime.UtcNow;
                                        // Flooring elapsed time at one second avoids huge early
                                        // rates: 5 MB after 0.3 s shows 5.0 MB/s rather than about
                                        // 16.7.
                                        double sec = Math.Max(1, (DateTime.UtcNow - t0).TotalSeconds);
                                        double mb = (doneBytes + got) / 1048576.0;
                                        double speed = mb / sec;
                                        SetStatus("Lade herunter ... (" + doneFiles + " / " + need.Count + ")",
                                            e.Path + "   " + Mb(doneBytes + got) + " / " + Mb(total) + "   " + speed.ToString("0.0") + " MB/s");
                                        // If every queued file has size zero, total is 0 and the
                                        // bar shows full.
                                        SetBar(total > 0 ? (double)(doneBytes + got) / total : 1);
                                    }
                                }
                            }
                            // pruefen
                            if (new FileInfo(part).Length != e.Size) throw new Exception("Groesse stimmt nicht");
                            // A size or hash mismatch throws into the catch below, which counts as
                            // a failed attempt.
                            string h = Sha256File(part);
                            if (h != e.Hash) throw new Exception("Pruefsumme stimmt nicht");
                            // Attributes are reset first because File.Delete fails on read-only
                            // files. The delete is needed because File.Move will not overwrite.
                            if (File.Exists(local)) { File.SetAttributes(local, FileAttributes.Normal); File.Delete(local); }
                            File.Move(part, local);
                            var fi = new FileInfo(local);
                            // Records the new file's own write time, so the next check is a cache
                            // hit.
                            cache[e.Path] = new string[] { e.Path, e.Size.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), h };
                            lastErr = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastErr = ex.Message;
                            try { if (File.Exists(part)) File.Delete(part); } catch { }
                            // Waits 1.5 s, 3 s, then 4.5 s; the pause also follows the third
                            // attempt.
                            Thread.Sleep(1500 * attempt);
                        }
                    }
                    // Three failures on one file stop the whole update. Downloads finished since
                    // the last cache save will be hashed again next time.
                    if (lastErr != null) throw new Exception(e.Path + ": " + lastErr);
                    doneBytes += e.Size;
                    // Saving every 20 files bounds how much hashing a crash or close would cost.
                    if (doneFiles % 20 == 0) SaveCache(cache);
                }
                SaveCache(cache);
                SetBar(1);

                // Play depends only on the executable existing, not on its hash.
                bool exeOk = File.Exists(Path.Combine(gameDir, manifest.Exe));
                if (exeOk) SetStatus("Bereit.", "Version " + manifest.Version);
                else SetStatus("Client unvollstaendig: " + manifest.Exe + " fehlt auf dem Server.",
                               "Bitte dem Admin Bescheid geben.");
                Ui(delegate
                {
                    startBtn.Enabled = exeOk;
                    repairBtn.Enabled = true;
                    if (exeOk) startBtn.Focus();
                });
            }
            catch (Exception ex)
            {
                SetStatus("Fehler beim Aktualisieren.", ex.Message);
                // After an error the button is relabelled, but it still calls StartUpdate(true).
                Ui(delegate { repairBtn.Enabled = true; repairBtn.Text = "Erneut"; });
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Whole megabytes, rounded: 1572864 bytes gives "2 MB".
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0") + " MB"; }

        /// <summary>
        /// Starts the client via the shell with the manifest's arguments and the game folder as
        /// working directory, then closes the launcher. If the start fails, the launcher stays open
        /// and shows the error.
        /// </summary>
        void StartGame()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(gameDir, manifest.Exe), manifest.Args);
                psi.WorkingDirectory = gameDir;
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Spiel konnte nicht gestartet werden:\n" + ex.Message, "4Story", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Folder-picker dialog. It returns OK only after the chosen folder passes the checks in the
    /// Install button's handler.
    /// </summary>
    class InstallForm : Form
    {
        TextBox path;
        CheckBox chkDesktop;
        Label space;

        public string InstallDir { get { return path.Text.Trim(); } }
        public bool DesktopShortcut { get { return chkDesktop.Checked; } }

        public InstallForm(string defaultDir)
        {
            Text = "4Story installieren";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(520, 210);
            Font = new System.Drawing.Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label();
            title.Text = "4Story";
            title.Font = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold);
            title.SetBounds(16, 10, 300, 40);
            Controls.Add(title);

            var lbl = new Label();
            lbl.Text = "Installationsordner:";
            lbl.SetBounds(18, 60, 300, 18);
            Controls.Add(lbl);

            path = new TextBox();
            path.Text = defaultDir;
            path.SetBounds(18, 80, 390, 24);
            // Free-space text follows every edit of the path.
            path.TextChanged += delegate { UpdateSpace(); };
            Controls.Add(path);

            var browse = new Button();
            browse.Text = "Durchsuchen ...";
            browse.SetBounds(414, 79, 90, 26);
            browse.Click += delegate
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Ordner fuer 4Story waehlen";
                    dlg.ShowNewFolderButton = true;
                    if (dlg.ShowDialog(this) == DialogResult.OK) path.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(browse);

            space = new Label();
            space.ForeColor = System.Drawing.Color.DimGray;
            space.SetBounds(18, 108, 486, 18);
            Controls.Add(space);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "Verknuepfung auf dem Desktop anlegen";
            chkDesktop.Checked = true;
            chkDesktop.SetBounds(18, 132, 300, 22);
            Controls.Add(chkDesktop);

            var cancel = new Button();
            cancel.Text = "Abbrechen";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(324, 166, 85, 30);
            Controls.Add(cancel);
            CancelButton = cancel;

            var ok = new Button();
            ok.Text = "Installieren";
            ok.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            ok.SetBounds(415, 166, 90, 30);
            // Requires a rooted path, then normalises it (C:\Games\..\X becomes C:\X). It creates
            // the folder and writes and deletes a probe file to prove write access. Any failure
            // shows a warning and keeps the dialog open.
            ok.Click += delegate
            {
                string p = InstallDir;
                try
                {
                    if (p.Length == 0 || !Path.IsPathRooted(p)) throw new Exception("Bitte einen vollstaendigen Pfad angeben.");
                    p = Path.GetFullPath(p);
                    Directory.CreateDirectory(p);
                    // Schreibprobe
                    string probe = Path.Combine(p, ".schreibtest");
                    File.WriteAllText(probe, "x");
                    File.Delete(probe);
                    // Writes the normalised path back, so InstallDir returns it.
                    path.Text = p;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Dieser Ordner geht nicht:\n" + ex.Message, "4Story", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(ok);
            AcceptButton = ok;

            UpdateSpace();
        }

        /// <summary>
        /// Shows free space on the path's drive in GiB; 4294967296 bytes free reads "4.0 GB" in
        /// grey. Below 3.5 GB, a margin over the 3.2 GB estimate, it turns red. An unusable path
        /// falls back to the estimate only.
        /// </summary>
        void UpdateSpace()
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path.Text.Trim()));
                var di = new System.IO.DriveInfo(root);
                double free = di.AvailableFreeSpace / 1073741824.0;
                space.Text = "Benoetigt: ca. 3,2 GB   -   frei auf " + root + ": " + free.ToString("0.0") + " GB";
                space.ForeColor = free < 3.5 ? System.Drawing.Color.Firebrick : System.Drawing.Color.DimGray;
            }
            catch { space.Text = "Benoetigt: ca. 3,2 GB"; space.ForeColor = System.Drawing.Color.DimGray; }
        }
    }

    static class Program
    {
        const string LauncherName = "4Story-Launcher.exe";

        /// <summary>
        /// Per-user local application data, which is also where the location file is kept.
        /// </summary>
        static string DefaultInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "4Story");
        }

        // Wo ist 4Story fuer diesen Benutzer schon installiert?
        static string KnownInstall()
        {
            // Checks the default folder first, then a folder named in its location file. Both need
            // the marker and a launcher copy, otherwise the result is null.
            string def = DefaultInstallDir();
            if (IsInstalled(def) && File.Exists(Path.Combine(def, LauncherName))) return def;
            try
            {
                string loc = Path.Combine(def, ".4story-location");
                if (File.Exists(loc))
                {
                    string d = File.ReadAllText(loc).Trim();
                    if (d.Length > 0 && IsInstalled(d) && File.Exists(Path.Combine(d, LauncherName))) return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The marker file written by Install is what makes a folder count as installed.
        /// </summary>
        static bool IsInstalled(string dir) { return File.Exists(Path.Combine(dir, ".4story-launcher")); }

        /// <summary>
        /// Binds WScript.Shell late through its ProgID and sets properties by reflection. Any
        /// failure is ignored, so a missing shortcut never aborts installation.
        /// </summary>
        static void CreateShortcut(string lnkPath, string target, string workDir)
        {
            try
            {
                // WScript.Shell spaet binden (vermeidet Referenzen)
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type tsc = sc.GetType();
                tsc.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                tsc.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                tsc.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "4Story" });
                tsc.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        // Eigentliche Installation: Nutzer waehlt den Ordner
        static string Install()
        {
            // Returns null if the dialog is cancelled. Otherwise it copies the running executable
            // into the folder, writes the marker, and creates shortcuts; the Start menu one is
            // created every time.
            string dir;
            bool desk;
            using (var f = new InstallForm(DefaultInstallDir()))
            {
                if (f.ShowDialog() != DialogResult.OK) return null;
                dir = f.InstallDir;
                desk = f.DesktopShortcut;
            }
            Directory.CreateDirectory(dir);
            string me = Application.ExecutablePath;
            string exe = Path.Combine(dir, LauncherName);
            // Comparing full paths case-insensitively avoids copying the executable onto itself.
            if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                File.Copy(me, exe, true);

            File.WriteAllText(Path.Combine(dir, ".4story-launcher"), "1");
            if (desk) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "4Story.lnk"), exe, dir);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "4Story.lnk"), exe, dir);
            // Records the chosen folder in the default folder so KnownInstall can find it on later
            // starts.
            try { Directory.CreateDirectory(DefaultInstallDir()); File.WriteAllText(Path.Combine(DefaultInstallDir(), ".4story-location"), dir); } catch { }
            return dir;
        }

        /// <summary>
        /// WinForms and FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Enables TLS 1.2 for the HTTPS patch downloads.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
            System.Net.ServicePointManager.DefaultConnectionLimit = 8;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Run from an installed folder, the launcher uses that folder directly.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            if (!IsInstalled(dir))
            {
                string known = KnownInstall();
                if (known != null)
                {
                    dir = known;
                    // Replaces the launcher copy in the known folder with the running executable.
                    try { File.Copy(Application.ExecutablePath, Path.Combine(dir, LauncherName), true); } catch { }
                }
                else
                {
                    try { dir = Install(); }
                    catch (Exception ex) { MessageBox.Show("Installation fehlgeschlagen:\n" + ex.Message, "4Story", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    // A cancelled install exits without opening the main window.
                    if (dir == null) return;
                }
            }
            Application.Run(new MainForm(dir));
        }
    }
}
