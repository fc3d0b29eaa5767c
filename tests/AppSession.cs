using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MultiFlightCompanion.Tests
{
    // All tests run one after another (one bridge port), with the portal stand-in of stubs/portal running
    [CollectionDefinition("companion")]
    public class CompanionCollection : ICollectionFixture<PortalStandIn> { }

    /// <summary>
    /// xUnit creates this fixture once before the collection's first test and disposes it after the
    /// last, so one portal process serves every test.
    /// </summary>
    public sealed class PortalStandIn : IDisposable
    {
        public PortalStandIn() { AppSession.StartPortal(); }
        public void Dispose() { AppSession.StopPortal(); }
    }

    // Runs the real CompanionApp under Application.Run on an STA thread, as Program does, in a fresh
    // XDG_CONFIG_HOME/XDG_DATA_HOME, with the portal stand-in reached through http_proxy.
    internal sealed class AppSession : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "mfc-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string PortalDir = Path.Combine(Root, "portal");
        private static readonly List<string> portalLog = new List<string>();
        private static Process portal;
        public static string Home;

        public CompanionApp App;
        private Control ui; // marshals onto the UI thread
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private readonly Stopwatch started = Stopwatch.StartNew();

        public static void StartPortal()
        {
            Directory.CreateDirectory(PortalDir);
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so that `Portal.exe` can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The relative `Portal.exe` resolves against the working directory, which is the test
            // output folder. Output is redirected so that the request lines it prints can be
            // checked.
            portal = Process.Start(new ProcessStartInfo("mono", "Portal.exe " + port + " " + PortalDir)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true
            });
            new Thread(delegate ()
            {
                // Copies every output line until the process ends. The lock is needed because
                // tests read the list from other threads through `PortalLog`.
                for (string line; (line = portal.StandardOutput.ReadLine()) != null; ) lock (portalLog) portalLog.Add(line);
            }) { IsBackground = true }.Start();
            // Waits for the startup banner, so the portal is listening before the proxy variable
            // makes the app use it.
            WaitUntil(() => PortalLog("Portal stand-in").Count > 0);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
        }

        public static void StopPortal()
        {
            // Deleting `Root` removes every test home as well as the portal folder.
            portal.Kill();
            Directory.Delete(Root, true);
        }

        // A new user's folders, and an empty portal
        public static string NewHome()
        {
            Home = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // Mono's TLS trusts the portal stand-in's certificate from the user's store, named by its subject hash
            string trust = Path.Combine(Home, "config", ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simportal.crt"), Path.Combine(trust, "9058823e.0"));
            // Empties the portal's served folder, including any chat photos stored by an earlier
            // test.
            Directory.Delete(PortalDir, true);
            Directory.CreateDirectory(PortalDir);
            // Keeps only the banner, so `PortalLog` shows just the requests made for this home.
            lock (portalLog) portalLog.RemoveAll(l => !l.StartsWith("Portal stand-in"));
            return Home;
        }

        public static string SteamDir { get { return Path.Combine(Home, "config", "Microsoft Flight Simulator 2024"); } }
        public static string StoreDir { get { return Path.Combine(Home, "data", "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache"); } }

        public static List<string> PortalLog(string part)
        {
            lock (portalLog) return portalLog.Where(l => l.Contains(part)).ToList();
        }

        // Mono quits only the first thread that ran a message loop, so every session runs on this one
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();

        /// <summary>
        /// Runs queued actions one at a time in order. A session's action blocks inside
        /// `Application.Run` until its app exits, so the next session starts only after that.
        /// Exceptions are printed so the thread survives for later sessions.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(delegate ()
            {
                foreach (Action a in work.GetConsumingEnumerable())
                {
                    try { a(); } catch (Exception e) { Console.WriteLine(e); }
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public AppSession()
        {
            ManualResetEventSlim ready = new ManualResetEventSlim();
            uiWork.Add(delegate
            {
                App = new CompanionApp();
                // The control is created on the UI thread, so `Invoke` and `BeginInvoke` on it run
                // there.
                ui = new Control();
                ui.CreateControl();
                // Signalled before `Run`, because `Run` blocks until the app exits.
                ready.Set();
                Application.Run(App);
                ended.Set();
            });
            Assert.True(ready.Wait(20000), "the companion did not start");
            // A 200 from `/ping` shows that the bridge is answering requests.
            WaitUntil(() => Get("/ping").Item1 == 200);
        }

        public T Field<T>(string name)
        {
            // If no field has this name, `GetField` returns null and the call throws.
            return (T)typeof(CompanionApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
        }

        public T Call<T>(string name)
        {
            return (T)typeof(CompanionApp).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App, null);
        }

        public ToolStripMenuItem Item(string textStart)
        {
            // `Single` throws unless exactly one item's text starts with `textStart`, so the
            // prefix must be unique.
            return Field<NotifyIcon>("tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith(textStart));
        }

        // Clicks a tray-menu item on the UI thread, as the user does, and returns once the click is handled
        public void Click(string textStart)
        {
            ToolStripMenuItem item = Item(textStart);
            // The empty `Invoke` returns only after the UI thread has handled everything queued
            // before it, including this click.
            ui.BeginInvoke((Action)item.PerformClick);
            ui.Invoke((Action)delegate { });
        }

        public bool Exit()
        {
            // Sessions share the UI thread: let this one's first update check (3 s after start) end within it
            WaitUntil(() => started.Elapsed.TotalSeconds > 3.5 && !Field<bool>("busyUpdate"));
            // Exit ends the message loop, which may then never handle a call queued after the click: wait for the end instead
            ui.BeginInvoke((Action)Item("Exit").PerformClick);
            // False if the message loop has not ended within 15 seconds.
            return ended.Wait(15000);
        }

        public void Dispose()
        {
            // The result is ignored, so a session that fails to exit does not fail `Dispose`.
            if (!ended.IsSet) Exit();
        }

        public static Form WaitForForm(string title)
        {
            Form found = null;
            // `ToList` takes a snapshot, because the UI thread may open or close forms during the
            // search.
            WaitUntil(() => (found = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Text == title)) != null);
            return found;
        }

        public static string DialogText(Form messageBox)
        {
            // Reads the private field `msgbox_text`, so this works only on a message box form that
            // has that field.
            return (string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);
        }

        public static void Close(Form f)
        {
            // `Close` must run on the form's own thread.
            f.Invoke((Action)f.Close);
            WaitUntil(() => !Application.OpenForms.Cast<Form>().ToList().Contains(f));
        }

        // The bridge, as the in-game panel calls it
        public static Tuple<int, string, WebHeaderCollection> Get(string path, string method = "GET")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47619" + path);
            req.Proxy = null;
            req.Method = method;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    return Tuple.Create((int)resp.StatusCode, r.ReadToEnd(), resp.Headers);
            }
            catch (WebException) { return Tuple.Create(0, "", new WebHeaderCollection()); }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            // The condition is checked once more after the loop, so it passes if it became true
            // just as time ran out.
            Assert.True(condition(), "timed out waiting");
        }
    }
}
