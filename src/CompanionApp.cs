/*
 * Runs a tray app for the flight simulator. It loads Config, adds itself to the simulator's
 * exe.xml launch list, starts a loopback HTTP bridge, and builds the tray menu, a hotkey window
 * and timers. Update checks and screenshot uploads run on worker tasks, each guarded by its busy
 * flag, and report back through Notify on the UI context captured in the constructor. An update
 * either installs the downloaded ZIP or, while the simulator runs, sets pendingUpdate so the
 * minute timer tries again. A screenshot shows a countdown overlay, captures the simulator window
 * as JPEG and posts it as base64 JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace MultiFlightCompanion
{
    /// <summary>
    /// Owns every long-lived object of the app: tray, hotkey window, timers, Config and listener.
    /// ExitApp tears them down and ends the message loop through ExitThread.
    /// </summary>
    internal class CompanionApp : ApplicationContext
    {
        // Borderless, topmost countdown overlay (doesn't steal focus from MSFS)
        private class CountdownForm : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    // Extended style bits are ORed onto what the base Form produces, so its
                    // standard styles stay. ShowCountdownAndBeep still re-asserts topmost order
                    // with SetWindowPos on every tick.
                    cp.ExStyle |= 0x80 | 0x08000000 | 0x08;
                    return cp;
                }
            }
        }

        /// <summary>
        /// GetWindowRect gives the simulator window in screen coordinates, and that becomes the
        /// capture area. SetWindowPos re-raises the countdown overlay without moving, resizing or
        /// activating it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// Passed as hWndInsertAfter, this value places the overlay in the topmost band of the
        /// z-order.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills. Right and Bottom are edges,
        /// not sizes, so width is Right minus Left.
        /// </summary>
        private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// These flags are combined in the countdown: keep position and size, show, and don't
        /// activate. Only the z-order changes.
        /// </summary>
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;

        /// <summary>
        /// Builds a mono 16-bit PCM WAV in memory and plays it synchronously, so the calling thread
        /// blocks for about durationMs; every caller wraps it in Task.Run. Example: 90 ms at 22050
        /// Hz gives 1984 samples and 3968 data bytes.
        /// </summary>
        private static void PlayTone(int freqHz, int durationMs, double volume = 0.25)
        {
            try
            {
                int sampleRate = 22050;
                // The cast truncates, so fractional samples are dropped (1984.5 becomes 1984).
                int samples = (int)(sampleRate * (durationMs / 1000.0));
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    int dataSize = samples * 2;
                    bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // The RIFF size is the file length minus 8. That is 4 bytes for WAVE, 24 for
                    // the fmt chunk and 8 for the data header, which gives 36, plus the sample
                    // bytes.
                    bw.Write(36 + dataSize);
                    bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                    bw.Write(Encoding.ASCII.GetBytes("fmt "));
                    // The fmt chunk has a 16-byte body, format 1 (PCM) and one channel.
                    bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                    // Byte rate is sampleRate*2 and block align is 2, because each frame is a
                    // single 16-bit sample.
                    bw.Write(sampleRate); bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
                    bw.Write(Encoding.ASCII.GetBytes("data"));
                    bw.Write(dataSize);
                    for (int i = 0; i < samples; i++)
                    {
                        // A linear envelope runs from 1 down toward 0 over the tone, so the sound
                        // decays instead of stopping at full amplitude.
                        double env = 1.0 - ((double)i / samples);
                        double sample = Math.Sin(2 * Math.PI * freqHz * i / sampleRate) * volume * env;
                        // Scaling by 32760 keeps peaks inside the short range. With volume 0.25
                        // the peak is about 8190.
                        bw.Write((short)(sample * 32760));
                    }
                    // Rewind so SoundPlayer reads the header from the start of the stream.
                    ms.Position = 0;
                    using (SoundPlayer player = new SoundPlayer(ms)) { player.PlaySync(); }
                }
            }
            catch { try { SystemSounds.Beep.Play(); } catch { } }
        }

        private readonly NotifyIcon tray;
        private readonly HotkeyWindow hotkeyWin;
        /// <summary>
        /// Kept as a field so ExitApp can stop it before tearing down the tray.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer;
        private readonly Config cfg;
        /// <summary>
        /// Kept so ToggleMsfsStartup can update the check mark after writing exe.xml.
        /// </summary>
        private readonly ToolStripMenuItem miStartup;
        /// <summary>
        /// Captured while the constructor runs on the UI thread, after the menu and tray controls
        /// exist. Notify posts through it, so worker tasks never touch the NotifyIcon directly.
        /// </summary>
        private readonly SynchronizationContext uiContext;
        /// <summary>
        /// Assigned on the bridge task. ExitApp stops it, which ends that task's GetContext loop.
        /// </summary>
        private HttpListener localServer;
        /// <summary>
        /// busyUpdate and busyShot make repeated triggers return at once while a run is in
        /// progress. Each flag is cleared in the finally of its task.
        /// </summary>
        private bool busyUpdate;
        private bool busyShot;
        /// <summary>
        /// Set when a newer version was found while the simulator was running. The minute timer
        /// then checks on every tick instead of every twentieth.
        /// </summary>
        private bool pendingUpdate;
        /// <summary>
        /// Hosts are tried in order by the three Http helpers. The first host that answers without
        /// an exception wins.
        /// </summary>
        private static readonly string[] BaseUrls = new[] { "https://simportal.example" };

        public CompanionApp()
        {
            // Enables TLS 1.0 through 1.2 for all later WebClient calls in the process.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            cfg = Config.Load();
            // exe.xml is written only on the first run. StartupConfigured is saved as true even
            // when SetMsfsAutoStart returns false, so later choices come only from the menu
            // toggle.
            if (!cfg.StartupConfigured)
            {
                SetMsfsAutoStart(true);
                cfg.StartupConfigured = true;
            }
            // Saved on every start, including the first, so the StartupConfigured flag persists.
            cfg.Save();

            // Started before the tray exists. The bridge runs on its own task and only needs cfg
            // at this point.
            StartLocalBridge();

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem miShot = new ToolStripMenuItem("Send Screenshot to Chat (Ctrl+Alt+S)", null, delegate { TriggerScreenshot(); });
            miShot.Font = new Font(miShot.Font, FontStyle.Bold);
            ToolStripMenuItem miUpdate = new ToolStripMenuItem("Check for Add-on Updates Now", null, delegate { TriggerUpdateCheck(true); });
            ToolStripMenuItem miPortal = new ToolStripMenuItem("Open Community Portal (simportal.example)", null, delegate { OpenUrl("http://simportal.example/"); });
            ToolStripMenuItem miSettings = new ToolStripMenuItem("Settings (License & Folder)...", null, delegate { ShowSettings(); });
            miStartup = new ToolStripMenuItem("Start with MSFS 2024 (exe.xml)", null, delegate { ToggleMsfsStartup(); });
            // The check mark is read from exe.xml itself, not from cfg, so it reflects edits made
            // outside the app.
            miStartup.Checked = IsMsfsAutoStartEnabled();

            ToolStripMenuItem miExit = new ToolStripMenuItem("Exit", null, delegate { ExitApp(); });

            menu.Items.Add(miShot);
            menu.Items.Add(miUpdate);
            menu.Items.Add(miPortal);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miSettings);
            menu.Items.Add(miStartup);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miExit);

            tray = new NotifyIcon
            {
                Icon = BuildTrayIcon(),
                Text = "Multi-Flight Companion (MSFS 2024)",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += delegate { ShowSettings(); };
            uiContext = SynchronizationContext.Current;

            hotkeyWin = new HotkeyWindow();
            // The hotkey event takes the same path as the menu item, with no override token.
            hotkeyWin.HotkeyPressed += TriggerScreenshot;

            // This counter lives in the closure and is shared with the tick handler. With a 60 s
            // interval, tickCount % 20 gives a routine check every 20 minutes.
            int tickCount = 0;
            updateTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            updateTimer.Tick += delegate
            {
                tickCount++;
                // While pendingUpdate is set, the check runs every minute, so an update waiting on
                // the simulator installs within about a minute after it closes. AutoUpdate off
                // suppresses both kinds of check.
                if (cfg.AutoUpdate && (pendingUpdate || (tickCount % 20 == 0)))
                {
                    TriggerUpdateCheck(false);
                }
            };
            updateTimer.Start();

            // One-shot timer for the first check 3 s after start. It stops and disposes itself on
            // its first tick.
            System.Windows.Forms.Timer initTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            initTimer.Tick += delegate
            {
                initTimer.Stop();
                initTimer.Dispose();
                if (cfg.AutoUpdate) TriggerUpdateCheck(false);
            };
            initTimer.Start();

            Notify("Multi-Flight Companion active", "Auto-Update enabled | Press Ctrl+Alt+S to send a screenshot to chat.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Post returns at once, so worker tasks are never blocked by balloon display. The outer
        /// and inner catches keep a failed balloon from reaching the caller.
        /// </summary>
        private void Notify(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // Balloons raised by worker threads are shown on the UI thread (Mono draws them only there)
            try { uiContext.Post(delegate { try { tray.ShowBalloonTip(3500, title, text, icon); } catch { } }, null); } catch { }
        }

        /// <summary>
        /// Matches by process name only. A failure to enumerate processes counts as not running,
        /// which lets an update install.
        /// </summary>
        private static bool IsMsfsRunning()
        {
            try { return Process.GetProcessesByName("FlightSimulator2024").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0.0.0 when no folder is set, the script is missing or reading fails, so any
        /// server version then counts as newer. A script without MFP_VERSION yields 1.0.0.
        /// </summary>
        private string GetInstalledVersion()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cfg.CommunityPath)) return "0.0.0";
                string existing = Path.Combine(cfg.CommunityPath, "multi-flight-points", "html_ui", "InGamePanels", "MultiFlightPoints", "MultiFlightPoints.js");
                if (!File.Exists(existing)) return "0.0.0";
                string js = File.ReadAllText(existing, Encoding.UTF8);
                // Example: MFP_VERSION = "2.3.1" captures 2.3.1. Only digits and dots are accepted
                // inside the quotes.
                Match mVer = Regex.Match(js, "MFP_VERSION\\s*=\\s*\"([0-9\\.]+)\"");
                return mVer.Success ? mVer.Groups[1].Value : "1.0.0";
            }
            catch { return "0.0.0"; }
        }

        /// <summary>
        /// Compares with System.Version, so 1.10.0 is newer than 1.9.0. If either string fails to
        /// parse, such as 1..2 or a single number like 5, any case-insensitive difference counts as
        /// newer.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                return new Version(latest) > new Version(current);
            }
            catch { return !string.Equals(latest, current, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Appends a _t parameter in Unix seconds so each request URL differs; sep is &amp; when
        /// the path already has a query. An error moves on to the next host, and null means every
        /// host failed.
        /// </summary>
        private static string HttpGetString(string path)
        {
            foreach (string baseUrl in BaseUrls)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        string sep = path.Contains("?") ? "&" : "?";
                        return wc.DownloadString(baseUrl + path + sep + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Success requires a saved file larger than 1000 bytes, so a tiny response counts as a
        /// failure and the next host is tried. Here ?_t is always appended, so path must not carry
        /// its own query.
        /// </summary>
        private static bool HttpDownloadFile(string path, string destFile)
        {
            foreach (string baseUrl in BaseUrls)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(baseUrl + path + "?_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), destFile);
                        if (File.Exists(destFile) && new FileInfo(destFile).Length > 1000) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// ?_t is appended directly here too. Returns the response body from the first host that
        /// accepts the POST, or null.
        /// </summary>
        private static string HttpPostJson(string path, string json)
        {
            foreach (string baseUrl in BaseUrls)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        return wc.UploadString(baseUrl + path + "?_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "POST", json);
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Called from worker tasks. MessageBox.Show blocks that task until the user closes it, and
        /// busyUpdate stays set in the meantime.
        /// </summary>
        private void ShowManualDialog(string title, string text, MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            try
            {
                MessageBox.Show(text, title, MessageBoxButtons.OK, icon);
            }
            catch { }
        }

        /// <summary>
        /// manual decides the feedback: dialogs for the menu command, and balloons or silence for
        /// timer checks. Every caller is a menu or timer handler, so the flag is tested and set on
        /// the UI thread.
        /// </summary>
        private void TriggerUpdateCheck(bool manual)
        {
            if (busyUpdate) return;
            busyUpdate = true;

            Task.Run(delegate
            {
                try
                {
                    string body = HttpGetString("/version.json");
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        if (manual) ShowManualDialog("Multi-Flight Update Check", "Could not reach simportal.example.\nPlease check your internet connection.", MessageBoxIcon.Warning);
                        return;
                    }
                    // The version is taken with a regex, not a JSON parser. A body without a
                    // quoted dotted version ends the check silently, even for a manual run.
                    Match mVer = Regex.Match(body, "\"version\"\\s*:\\s*\"([0-9\\.]+)\"");
                    if (!mVer.Success) return;

                    string latestVersion = mVer.Groups[1].Value;
                    string installedVersion = GetInstalledVersion();

                    // An equal or older server version clears pendingUpdate, so the timer goes
                    // back to checking every 20 minutes.
                    if (!IsNewerVersion(latestVersion, installedVersion))
                    {
                        pendingUpdate = false;
                        if (manual)
                        {
                            ShowManualDialog("Multi-Flight Points", "You are already up to date!\n\nInstalled: v" + installedVersion + "\nLatest on server: v" + latestVersion + "\n\n(If MSFS 2024 was already running, restart MSFS to load v" + installedVersion + ".)", MessageBoxIcon.Information);
                        }
                        return;
                    }

                    // Version is newer -> Install now or wait if MSFS is running
                    if (IsMsfsRunning())
                    {
                        // Files are never replaced while the simulator runs. This flag makes each
                        // minute tick run the check again until the process is gone.
                        pendingUpdate = true;
                        if (manual) ShowManualDialog("Update Available: v" + latestVersion, "New version v" + latestVersion + " is available (installed: v" + installedVersion + ")." + "\n\nPlease close MSFS 2024 - the update will install automatically right after closing, then restart MSFS 2024!", MessageBoxIcon.Information);
                        else Notify("Update Available: v" + latestVersion, "Close MSFS 2024 to auto-install v" + latestVersion + ".", ToolTipIcon.Info);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(cfg.CommunityPath) || !Directory.Exists(cfg.CommunityPath))
                    {
                        if (manual) ShowManualDialog("Community Folder Not Found", "Update v" + latestVersion + " is available, but your MSFS 2024 Community folder was not found.\n\nPlease set it in Settings.", MessageBoxIcon.Warning);
                        else Notify("Update Available: v" + latestVersion, "Please set your MSFS 2024 Community folder in Settings.", ToolTipIcon.Warning);
                        return;
                    }

                    // The temp names are fixed, so leftovers from a previous run are deleted
                    // first. ExtractToDirectory throws if a target file already exists.
                    string tmpZip = Path.Combine(Path.GetTempPath(), "mfp_update_latest.zip");
                    string tmpExtract = Path.Combine(Path.GetTempPath(), "mfp_update_extract");

                    if (File.Exists(tmpZip)) File.Delete(tmpZip);
                    if (Directory.Exists(tmpExtract)) Directory.Delete(tmpExtract, true);

                    // A download failure notifies only on manual runs. Automatic runs stay silent
                    // and try again on the next scheduled tick.
                    if (!HttpDownloadFile("/download/multi-flight-points-msfs2024.zip", tmpZip))
                    {
                        if (manual) Notify("Update Failed", "Could not download the latest ZIP.", ToolTipIcon.Error);
                        return;
                    }

                    // The archive must contain a top-level multi-flight-points folder. That folder
                    // alone replaces the installed one.
                    ZipFile.ExtractToDirectory(tmpZip, tmpExtract);
                    string srcAddon = Path.Combine(tmpExtract, "multi-flight-points");
                    if (!Directory.Exists(srcAddon))
                    {
                        if (manual) Notify("Update Failed", "Invalid archive structure.", ToolTipIcon.Error);
                        return;
                    }

                    string destAddon = Path.Combine(cfg.CommunityPath, "multi-flight-points");
                    if (Directory.Exists(destAddon))
                    {
                        // The old add-on is deleted before copying, so files dropped from the new
                        // version don't linger in the Community folder.
                        Directory.Delete(destAddon, true);
                    }
                    CopyDirectory(srcAddon, destAddon);

                    // Temp cleanup is best effort. The next run deletes whatever remains before
                    // extracting.
                    try { File.Delete(tmpZip); } catch { }
                    try { Directory.Delete(tmpExtract, true); } catch { }

                    pendingUpdate = false;
                    if (manual) ShowManualDialog("Multi-Flight Points Updated!", "Successfully installed v" + latestVersion + " into:\n" + destAddon + "\n\nYou can now start MSFS 2024!", MessageBoxIcon.Information);
                    else Notify("Multi-Flight Points Updated!", "Installed v" + latestVersion + " into your MSFS 2024 Community folder.", ToolTipIcon.Info);
                }
                catch (Exception ex)
                {
                    if (manual) ShowManualDialog("Update Error", ex.Message, MessageBoxIcon.Error);
                }
                finally { busyUpdate = false; }
            });
        }

        /// <summary>
        /// Recursive copy: it creates dst and overwrites files of the same name. Subfolders are
        /// handled by calling itself with matching paths under dst.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(src))
            {
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// The menu and hotkey path passes no override, so the saved ApiToken or the license code
        /// is used.
        /// </summary>
        private void TriggerScreenshot()
        {
            TriggerScreenshotWithToken(null);
        }

        /// <summary>
        /// Listens on loopback only and accepts one context at a time, handing each request to its
        /// own task so a slow handler does not hold up the next GetContext. When ExitApp calls
        /// Stop, GetContext throws and the catch ends the task. A start failure, such as the port
        /// being in use, also ends it silently.
        /// </summary>
        private void StartLocalBridge()
        {
            Task.Run(delegate
            {
                try
                {
                    localServer = new HttpListener();
                    localServer.Prefixes.Add("http://127.0.0.1:47619/");
                    localServer.Start();
                    while (localServer.IsListening)
                    {
                        HttpListenerContext ctx = localServer.GetContext();
                        // ctx is declared inside the loop, so each task captures its own context.
                        Task.Run(delegate
                        {
                            HandleBridgeRequest(ctx);
                        });
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Every reply carries CORS headers, and a preflight OPTIONS gets 204 with no body. Unknown
        /// paths still get {"ok":true}.
        /// </summary>
        private void HandleBridgeRequest(HttpListenerContext ctx)
        {
            try
            {
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                // The path is lowercased, so /Screenshot and /PING match as well.
                string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
                string respJson = "{\"ok\":true}";

                if (path == "/screenshot")
                {
                    // A non-blank token from the query replaces the saved ApiToken and is
                    // persisted before capture. The raw value is passed on, and
                    // TriggerScreenshotWithToken trims it.
                    string tok = ctx.Request.QueryString["token"];
                    if (!string.IsNullOrWhiteSpace(tok))
                    {
                        cfg.ApiToken = tok.Trim();
                        cfg.Save();
                    }
                    TriggerScreenshotWithToken(tok);
                    // Replies capturing at once. The capture runs later on its own task, and a
                    // busy or refused capture still gets this reply.
                    respJson = "{\"ok\":true,\"status\":\"capturing\"}";
                }
                else if (path == "/ping")
                {
                    respJson = "{\"ok\":true,\"companion\":true}";
                }

                byte[] buf = Encoding.UTF8.GetBytes(respJson);
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        /// <summary>
        /// Blocks the calling worker while the overlay runs its own message loop on a new STA
        /// thread. The form shows 3, then 2 and 1 on one-second ticks with a beep each time, and
        /// closes on the third tick, so the wait is about 3 s plus the 250 ms pause.
        /// </summary>
        private static void ShowCountdownAndBeep(Rectangle targetBounds)
        {
            try
            {
                ManualResetEventSlim done = new ManualResetEventSlim(false);
                Thread th = new Thread(delegate ()
                {
                    try
                    {
                        using (CountdownForm f = new CountdownForm())
                        {
                            f.FormBorderStyle = FormBorderStyle.None;
                            f.ShowInTaskbar = false;
                            f.TopMost = true;
                            f.StartPosition = FormStartPosition.Manual;
                            f.BackColor = Color.FromArgb(14, 24, 38);
                            f.Opacity = 0.92;
                            f.Width = 170;
                            f.Height = 120;
                            // Centred horizontally over the target. Top sits a seventh of the
                            // target height down, at least 48 px; a 1080-high window puts it 154
                            // px below its top.
                            f.Left = targetBounds.Left + (targetBounds.Width - f.Width) / 2;
                            f.Top = targetBounds.Top + Math.Max(48, targetBounds.Height / 7);

                            Label lbl = new Label
                            {
                                Dock = DockStyle.Fill,
                                TextAlign = ContentAlignment.MiddleCenter,
                                Font = new Font("Segoe UI", 58f, FontStyle.Bold),
                                ForeColor = Color.FromArgb(255, 215, 64),
                                BackColor = Color.Transparent,
                                Text = "3"
                            };
                            Label lblCaption = new Label
                            {
                                Dock = DockStyle.Bottom,
                                Height = 22,
                                TextAlign = ContentAlignment.MiddleCenter,
                                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                                ForeColor = Color.LightSkyBlue,
                                BackColor = Color.Transparent,
                                Text = "SCREENSHOT"
                            };
                            // The fill label is added first and the caption after. Docking lays
                            // out the later control first, so the caption takes the bottom 22 px
                            // and the number fills the rest.
                            f.Controls.Add(lbl);
                            f.Controls.Add(lblCaption);

                            int step = 3;
                            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1000 };
                            // The timer starts only once the form is shown, so 3 stays up for a
                            // full second. The first beep runs on a task because PlayTone blocks
                            // during playback.
                            f.Shown += delegate
                            {
                                SetWindowPos(f.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                                Task.Run(delegate { PlayTone(880, 90, 0.25); });
                                t.Start();
                            };
                            t.Tick += delegate
                            {
                                // Trace: tick 1 gives 2, tick 2 gives 1, and tick 3 gives 0, which
                                // stops the timer and closes the form.
                                step--;
                                if (step >= 1)
                                {
                                    lbl.Text = step.ToString();
                                    lbl.Refresh();
                                    SetWindowPos(f.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                                    Task.Run(delegate { PlayTone(880, 90, 0.25); });
                                }
                                else
                                {
                                    t.Stop();
                                    t.Dispose();
                                    f.Hide();
                                    f.Close();
                                }
                            };
                            // Gives this thread its own message loop. It returns when Close ends
                            // the form, and the finally then releases the waiting caller.
                            Application.Run(f);
                        }
                    }
                    catch { }
                    finally { done.Set(); }
                });
                // Forms need a single-threaded apartment, and the thread must be set to STA before
                // Start.
                th.SetApartmentState(ApartmentState.STA);
                // As a background thread, it cannot keep the process alive if the app exits
                // mid-countdown.
                th.IsBackground = true;
                th.Start();
                // Waits at most 6 s. If the overlay never closes, the capture goes ahead anyway.
                done.Wait(6000);
            }
            catch { }
            Thread.Sleep(250); // small gap so the overlay isn't captured
        }

        /// <summary>
        /// Chooses credentials on the calling thread. A non-blank override token beats the saved
        /// ApiToken, and the license code is uppercased. With neither, a balloon asks for one and
        /// nothing is captured.
        /// </summary>
        private void TriggerScreenshotWithToken(string overrideToken)
        {
            if (busyShot) return;
            // Example: an override of " abc " becomes abc. A null override with a null saved
            // ApiToken gives an empty token, which then falls back to the license code.
            string useTok = string.IsNullOrWhiteSpace(overrideToken) ? (cfg.ApiToken ?? "").Trim() : overrideToken.Trim();
            string useLic = (cfg.LicenseCode ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(useTok) && string.IsNullOrWhiteSpace(useLic))
            {
                Notify("License Code Required", "Click 'Shot' once in MSFS Chat or enter your License Code in Settings.", ToolTipIcon.Warning); return;
            }
            busyShot = true;
            Task.Run(delegate
            {
                try
                {
                    // Determine capture area INSIDE MSFS window
                    Rectangle targetBounds = Screen.PrimaryScreen.Bounds;
                    try
                    {
                        // Only the first matching process is used. The primary screen stays the
                        // target when the process, its window or a size above 300x200 is missing.
                        Process[] procs = Process.GetProcessesByName("FlightSimulator2024");
                        if (procs.Length > 0 && procs[0].MainWindowHandle != IntPtr.Zero)
                        {
                            RECT r;
                            if (GetWindowRect(procs[0].MainWindowHandle, out r))
                            {
                                int w = r.Right - r.Left;
                                int h = r.Bottom - r.Top;
                                if (w > 300 && h > 200) targetBounds = new Rectangle(r.Left, r.Top, w, h);
                            }
                        }
                    }
                    catch { }

                    // 1. SHOW COUNTDOWN & PLAY START BEEPS (3, 2, 1) with overlay kept ON TOP
                    ShowCountdownAndBeep(targetBounds);

                    // 2. CAPTURE & ENCODE JPEG
                    byte[] jpeg;
                    // A 24-bit format gives an opaque bitmap that the JPEG encoder can save
                    // directly.
                    using (Bitmap full = new Bitmap(targetBounds.Width, targetBounds.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(full))
                        {
                            g.CopyFromScreen(targetBounds.Location, Point.Empty, targetBounds.Size);
                        }

                        // Two rising tones confirm the capture. They start on a task only after
                        // CopyFromScreen, so they neither delay scaling nor appear in the image.
                        Task.Run(delegate
                        {
                            PlayTone(1320, 65, 0.25);
                            PlayTone(1760, 85, 0.25);
                        });

                        // Width is capped at 1280 and the aspect ratio is kept; smaller captures
                        // keep their size. Example: 2560x1440 becomes 1280x720.
                        int newW = Math.Min(1280, full.Width);
                        int newH = (int)Math.Round(full.Height * (newW / (double)full.Width));
                        using (Bitmap scaled = new Bitmap(newW, newH, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics g = Graphics.FromImage(scaled))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.DrawImage(full, 0, 0, newW, newH);
                            }
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // If no JPEG encoder is found, this is null, Save throws, and the
                                // catch shows the message as a screenshot error.
                                ImageCodecInfo enc = GetJpegEncoder();
                                EncoderParameters p = new EncoderParameters(1);
                                // JPEG quality is set on the 0 to 100 scale the encoder expects.
                                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 76L);
                                scaled.Save(ms, enc, p);
                                jpeg = ms.ToArray();
                            }
                        }
                    }

                    // 3. UPLOAD TO CHAT
                    string imgB64 = Convert.ToBase64String(jpeg);
                    // Only one credential is sent: the token when present, otherwise the license
                    // code. Both go through JsonEsc.
                    string tokPart = !string.IsNullOrWhiteSpace(useTok) ? "\"token\":\"" + JsonEsc(useTok) + "\"" : "\"license_code\":\"" + JsonEsc(useLic) + "\"";
                    // The JSON is built by hand. Base64 needs no escaping because its alphabet
                    // contains no quote or backslash.
                    string postJson = "{\"action\":\"chat_photo\"," + tokPart + ",\"image_b64\":\"" + imgB64 + "\"}";
                    string resp = HttpPostJson("/api.php", postJson);

                    // Success is a substring test for "ok":true. Otherwise the first "error"
                    // string in the reply is shown, or a generic message when there is none or no
                    // reply at all.
                    if (resp != null && resp.Contains("\"ok\":true"))
                    {
                        // KB uses integer division, so 76,800 bytes shows as 75.
                        Notify("Screenshot Sent!", "Uploaded (" + (jpeg.Length / 1024) + " KB) to Multi-Flight Chat.", ToolTipIcon.Info);
                    }
                    else
                    {
                        string err = "Upload failed.";
                        if (resp != null)
                        {
                            Match mErr = Regex.Match(resp, "\"error\"\\s*:\\s*\"([^\"]+)\"");
                            if (mErr.Success) err = mErr.Groups[1].Value;
                        }
                        Notify("Screenshot Error", err, ToolTipIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    Notify("Screenshot Error", ex.Message, ToolTipIcon.Error);
                }
                finally { busyShot = false; }
            });
        }

        /// <summary>
        /// Escapes only backslash and double quote. Backslash goes first so the added escapes
        /// aren't doubled; control characters pass through unchanged, and null becomes empty.
        /// </summary>
        private static string JsonEsc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the first registered encoder whose format is JPEG, or null.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (ImageCodecInfo enc in ImageCodecInfo.GetImageEncoders())
                if (enc.FormatID == ImageFormat.Jpeg.Guid) return enc;
            return null;
        }

        /// <summary>
        /// Modal dialog on the UI thread. cfg changes and is saved only when Save closes it with
        /// OK; Enter and Escape map to Save and Cancel.
        /// </summary>
        private void ShowSettings()
        {
            using (Form f = new Form())
            {
                f.Text = "Multi-Flight Companion - Settings";
                f.Size = new Size(470, 260);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.BackColor = Color.FromArgb(18, 26, 38);
                f.ForeColor = Color.White;

                Label lblL = new Label { Text = "License Code (MFP-XXXX-XXXX-XXXX):", Left = 16, Top = 16, Width = 420 };
                TextBox txtL = new TextBox { Text = cfg.LicenseCode, Left = 16, Top = 36, Width = 420, BackColor = Color.FromArgb(12, 18, 28), ForeColor = Color.Gold };

                Label lblC = new Label { Text = "MSFS 2024 Community Folder:", Left = 16, Top = 72, Width = 420 };
                TextBox txtComm = new TextBox { Text = cfg.CommunityPath, Left = 16, Top = 92, Width = 335, BackColor = Color.FromArgb(12, 18, 28), ForeColor = Color.White };
                Button btnBrowse = new Button { Text = "Browse...", Left = 358, Top = 90, Width = 78, Height = 24, BackColor = Color.FromArgb(35, 55, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                btnBrowse.Click += delegate
                {
                    using (FolderBrowserDialog fb = new FolderBrowserDialog())
                    {
                        // The browser starts at the folder currently typed in the box.
                        fb.SelectedPath = txtComm.Text;
                        if (fb.ShowDialog() == DialogResult.OK) txtComm.Text = fb.SelectedPath;
                    }
                };

                CheckBox chkAuto = new CheckBox { Text = "Automatically update Multi-Flight Points when MSFS is closed", Checked = cfg.AutoUpdate, Left = 16, Top = 128, Width = 420 };
                // The installed version is read once when the dialog opens and is not refreshed
                // while it stays open.
                Label lblVer = new Label { Text = "Installed Add-on: v" + GetInstalledVersion() + "   |   Screenshot Hotkey: Ctrl + Alt + S", Left = 16, Top = 156, Width = 420, ForeColor = Color.LightSkyBlue };

                Button btnSave = new Button { Text = "Save", Left = 270, Top = 186, Width = 80, Height = 28, BackColor = Color.FromArgb(28, 125, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = "Cancel", Left = 356, Top = 186, Width = 80, Height = 28, BackColor = Color.FromArgb(55, 65, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { lblL, txtL, lblC, txtComm, btnBrowse, chkAuto, lblVer, btnSave, btnCancel });
                f.AcceptButton = btnSave;
                f.CancelButton = btnCancel;

                if (f.ShowDialog() == DialogResult.OK)
                {
                    // Trimmed and uppercased the same way TriggerScreenshotWithToken reads it, so
                    // the stored form matches what gets sent.
                    cfg.LicenseCode = txtL.Text.Trim().ToUpperInvariant();
                    cfg.CommunityPath = txtComm.Text.Trim();
                    cfg.AutoUpdate = chkAuto.Checked;
                    cfg.Save();
                    Notify("Settings Saved", "License & folder saved.", ToolTipIcon.Info);
                }
            }
        }

        // MSFS 2024 Auto-Start Configuration (via exe.xml background process launching)
        private static string GetMsfsExeXmlPath()
        {
            // The package LocalCache folder is checked before the roaming-profile folder. An empty
            // result means neither exists, and callers treat it as no exe.xml.
            string storePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache");
            string steamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024");

            if (Directory.Exists(storePath)) return Path.Combine(storePath, "exe.xml");
            if (Directory.Exists(steamPath)) return Path.Combine(steamPath, "exe.xml");
            return "";
        }

        /// <summary>
        /// True only when a Launch.Addon entry named MultiFlight Companion exists and its Disabled
        /// is missing or not True; the first match decides. A null XmlResolver stops external
        /// resources being fetched during Load.
        /// </summary>
        private static bool IsMsfsAutoStartEnabled()
        {
            try
            {
                string path = GetMsfsExeXmlPath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                // This searches the whole document, while SetMsfsAutoStart looks only at direct
                // children of the root.
                XmlNodeList nodes = doc.SelectNodes("//Launch.Addon");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        XmlNode nameNode = node.SelectSingleNode("Name");
                        if (nameNode != null && string.Equals(nameNode.InnerText.Trim(), "MultiFlight Companion", StringComparison.OrdinalIgnoreCase))
                        {
                            XmlNode disabledNode = node.SelectSingleNode("Disabled");
                            return disabledNode == null || !disabledNode.InnerText.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Loads or creates exe.xml, then adds or updates this app's Launch.Addon entry. Returns
        /// false only when no folder is found or an exception occurs.
        /// </summary>
        private static bool SetMsfsAutoStart(bool enable)
        {
            try
            {
                string path = GetMsfsExeXmlPath();
                if (string.IsNullOrEmpty(path)) return false;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                XmlNode root = null;
                if (File.Exists(path))
                {
                    doc.Load(path);
                    root = doc.DocumentElement;
                }

                // A missing file, or one with no root element, gets a new SimBase.Document root
                // with Descr, Filename and Disabled children and a Windows-1252 declaration.
                if (root == null)
                {
                    XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "Windows-1252", null);
                    doc.AppendChild(decl);
                    XmlElement rootEl = doc.CreateElement("SimBase.Document");
                    rootEl.SetAttribute("Type", "SimConnect");
                    rootEl.SetAttribute("version", "1,0");
                    XmlElement descr = doc.CreateElement("Descr");
                    descr.InnerText = "Auto launch external applications on MSFS start";
                    XmlElement fname = doc.CreateElement("Filename");
                    fname.InnerText = "exe.xml";
                    XmlElement disabled = doc.CreateElement("Disabled");
                    disabled.InnerText = "False";
                    rootEl.AppendChild(descr);
                    rootEl.AppendChild(fname);
                    rootEl.AppendChild(disabled);
                    doc.AppendChild(rootEl);
                    root = rootEl;
                }

                XmlNode addonNodeToEdit = null;
                XmlNodeList nodes = root.SelectNodes("Launch.Addon");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        XmlNode nameNode = node.SelectSingleNode("Name");
                        if (nameNode != null && string.Equals(nameNode.InnerText.Trim(), "MultiFlight Companion", StringComparison.OrdinalIgnoreCase))
                        {
                            addonNodeToEdit = node;
                            break;
                        }
                    }
                }

                string exePath = Application.ExecutablePath;

                if (addonNodeToEdit == null)
                {
                    // Disabling when there is no entry leaves the file untouched and still reports
                    // success.
                    if (!enable) return true; // nothing to remove
                    addonNodeToEdit = doc.CreateElement("Launch.Addon");
                    XmlElement nameEl = doc.CreateElement("Name");
                    nameEl.InnerText = "MultiFlight Companion";
                    XmlElement disEl = doc.CreateElement("Disabled");
                    disEl.InnerText = "False";
                    XmlElement pathEl = doc.CreateElement("Path");
                    pathEl.InnerText = exePath;
                    addonNodeToEdit.AppendChild(nameEl);
                    addonNodeToEdit.AppendChild(disEl);
                    addonNodeToEdit.AppendChild(pathEl);
                    root.AppendChild(addonNodeToEdit);
                }
                else
                {
                    // Missing Disabled or Path children are appended, so a partly hand-edited
                    // entry is completed. Path always gets the current executable, so a moved app
                    // is picked up on the next toggle.
                    XmlNode disabledNode = addonNodeToEdit.SelectSingleNode("Disabled") ?? addonNodeToEdit.AppendChild(doc.CreateElement("Disabled"));
                    disabledNode.InnerText = enable ? "False" : "True";

                    XmlNode pathNode = addonNodeToEdit.SelectSingleNode("Path") ?? addonNodeToEdit.AppendChild(doc.CreateElement("Path"));
                    pathNode.InnerText = exePath;
                }

                // The writer encoding matches the Windows-1252 declaration used for new files. The
                // whole file is rewritten on every call.
                XmlWriterSettings ws = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = Encoding.GetEncoding(1252) };
                using (XmlWriter writer = XmlWriter.Create(path, ws))
                {
                    doc.Save(writer);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Flips the state read from exe.xml, not the check mark; the mark changes only after a
        /// successful write. The failure text is shown for every false return, write errors
        /// included.
        /// </summary>
        private void ToggleMsfsStartup()
        {
            bool enable = !IsMsfsAutoStartEnabled();
            if (SetMsfsAutoStart(enable))
            {
                miStartup.Checked = enable;
                ShowManualDialog("MSFS 2024 Auto-Start", enable ? "Enabled! MultiFlight Companion will now start automatically with MSFS 2024 (via exe.xml)." : "Disabled! MultiFlight Companion will no longer auto-start with MSFS 2024.", MessageBoxIcon.Information);
            }
            else
            {
                ShowManualDialog("MSFS 2024 Auto-Start", "Could not locate MSFS 2024 LocalCache folder for exe.xml.", MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shell execute comes first. If it throws, xdg-open is started with the URL, and a failure
        /// there is swallowed.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { try { Process.Start("xdg-open", url); } catch { } } // Mono's shell execute never hands a URL on to xdg-open
        }

        /// <summary>
        /// Draws a 32x32 filled circle, a ring and a star polygon, then converts the bitmap into an
        /// icon. The Icon wraps the handle made by GetHicon, which outlives the disposed bitmap.
        /// </summary>
        private static Icon BuildTrayIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(18, 45, 82)))
                        g.FillEllipse(bg, 1, 1, 30, 30);
                    using (Pen ring = new Pen(Color.FromArgb(95, 200, 255), 2f))
                        g.DrawEllipse(ring, 2, 2, 28, 28);
                    PointF[] star = new[]
                    {
                        new PointF(16,5),new PointF(18.5f,13),new PointF(26,17),new PointF(26,19.5f),
                        new PointF(18.5f,17.5f),new PointF(18.5f,23),new PointF(21.5f,25),new PointF(21.5f,26.5f),
                        new PointF(16,25),new PointF(10.5f,26.5f),new PointF(10.5f,25),new PointF(13.5f,23),
                        new PointF(13.5f,17.5f),new PointF(6,19.5f),new PointF(6,17),new PointF(13.5f,13)
                    };
                    using (SolidBrush starBrush = new SolidBrush(Color.FromArgb(255, 210, 63)))
                        g.FillPolygon(starBrush, star);
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }

        /// <summary>
        /// Stops the timer so no new checks start, then stops the listener to end the bridge loop.
        /// It hides and disposes the tray so the icon leaves the notification area, and ExitThread
        /// ends the message loop for this context. Worker tasks already running are not awaited.
        /// </summary>
        private void ExitApp()
        {
            updateTimer.Stop();
            try { if (localServer != null) localServer.Stop(); } catch { }
            tray.Visible = false;
            tray.Dispose();
            hotkeyWin.Dispose();
            ExitThread();
        }
    }
}
