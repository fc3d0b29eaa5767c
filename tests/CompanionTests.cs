using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace MultiFlightCompanion.Tests
{
    [Collection("companion")]
    public class CompanionTests
    {
        private static string ExeXmlEntry(string dir)
        {
            string path = Path.Combine(dir, "exe.xml");
            if (!File.Exists(path)) return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode node = doc.SelectSingleNode("//Launch.Addon[Name='MultiFlight Companion']/Disabled");
            return node == null ? null : node.InnerText;
        }

        [Fact]
        public void StartSavesConfigAddsAutoStartAndKeepsSavedSettings()
        {
            AppSession.NewHome();
            Directory.CreateDirectory(AppSession.SteamDir);
            using (AppSession app = new AppSession())
            {
                Assert.True(Config.Load().StartupConfigured);
                Assert.Equal("{\"ok\":true,\"companion\":true}", AppSession.Get("/ping").Item2);
                Assert.Equal("False", ExeXmlEntry(AppSession.SteamDir));
                Assert.True(app.Item("Start with MSFS 2024").Checked);
            }

            File.Delete(Path.Combine(AppSession.SteamDir, "exe.xml"));
            new Config { LicenseCode = "MFP-AAAA-BBBB-CCCC", CommunityPath = "/community", AutoUpdate = false, StartupConfigured = true }.Save();
            using (new AppSession())
            {
                Config cfg = Config.Load();
                Assert.Equal("MFP-AAAA-BBBB-CCCC", cfg.LicenseCode);
                Assert.Equal("/community", cfg.CommunityPath);
                Assert.False(cfg.AutoUpdate);
                Assert.Null(ExeXmlEntry(AppSession.SteamDir));
            }
        }

        [Fact]
        public void SettingsSaveStoresTrimmedUpperCaseCodeAndCancelKeepsConfig()
        {
            AppSession.NewHome();
            using (AppSession app = new AppSession())
            {
                app.Click("Settings");
                Form f = AppSession.WaitForForm("Multi-Flight Companion - Settings");
                f.Invoke((Action)delegate
                {
                    TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                    boxes[0].Text = "  mfp-abcd-1234-wxyz ";
                    boxes[1].Text = AppSession.Home;
                    f.Controls.OfType<CheckBox>().Single().Checked = false;
                    f.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                });
                AppSession.WaitUntil(() => f.IsDisposed); // Settings saves before it disposes its dialog; reading sooner would block that save
                Config cfg = Config.Load();
                Assert.Equal("MFP-ABCD-1234-WXYZ", cfg.LicenseCode);
                Assert.Equal(AppSession.Home, cfg.CommunityPath);
                Assert.False(cfg.AutoUpdate);

                app.Click("Settings");
                f = AppSession.WaitForForm("Multi-Flight Companion - Settings");
                f.Invoke((Action)delegate
                {
                    f.Controls.OfType<TextBox>().First().Text = "MFP-OTHER";
                    f.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
                });
                AppSession.WaitUntil(() => !f.Visible);
                Assert.Equal("MFP-ABCD-1234-WXYZ", Config.Load().LicenseCode);
            }
        }

        [Fact]
        public void StartupToggleDisablesAndEnablesTheExeXmlEntry()
        {
            AppSession.NewHome();
            Directory.CreateDirectory(AppSession.SteamDir);
            using (AppSession app = new AppSession())
            {
                foreach (string expected in new[] { "True", "False" })
                {
                    app.Click("Start with MSFS 2024");
                    AppSession.Close(AppSession.WaitForForm("MSFS 2024 Auto-Start"));
                    Assert.Equal(expected, ExeXmlEntry(AppSession.SteamDir));
                    Assert.Equal(expected == "False", app.Item("Start with MSFS 2024").Checked);
                }
            }
        }

        [Fact]
        public void AutoStartPrefersTheStoreFolderAndWritesNothingWithoutMsfs()
        {
            AppSession.NewHome();
            Directory.CreateDirectory(AppSession.SteamDir);
            Directory.CreateDirectory(AppSession.StoreDir);
            using (new AppSession())
            {
                Assert.Equal("False", ExeXmlEntry(AppSession.StoreDir));
                Assert.Null(ExeXmlEntry(AppSession.SteamDir));
            }

            AppSession.NewHome();
            using (AppSession app = new AppSession())
            {
                app.Click("Start with MSFS 2024");
                Form box = AppSession.WaitForForm("MSFS 2024 Auto-Start");
                Assert.StartsWith("Could not locate", AppSession.DialogText(box));
                AppSession.Close(box);
                Assert.Empty(Directory.GetFiles(AppSession.Home, "exe.xml", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void BridgeAnswersPreflightAndStoresTheScreenshotToken()
        {
            AppSession.NewHome();
            using (AppSession app = new AppSession())
            {
                Tuple<int, string, WebHeaderCollection> options = AppSession.Get("/screenshot", "OPTIONS");
                Assert.Equal(204, options.Item1);
                Assert.Equal("*", options.Item3["Access-Control-Allow-Origin"]);

                Assert.Equal("{\"ok\":true,\"status\":\"capturing\"}", AppSession.Get("/screenshot?token=TOK-1").Item2);
                Assert.Equal("TOK-1", Config.Load().ApiToken);
                AppSession.WaitUntil(() => !app.Field<bool>("busyShot"));
            }
        }

        [Fact]
        public void HotkeyMessageStartsTheScreenshotCountdown()
        {
            AppSession.NewHome();
            new Config { ApiToken = "TOK-2" }.Save();
            using (AppSession app = new AppSession())
            {
                Type xplat = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
                Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
                MethodInfo post = xplat.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
                post.Invoke(null, new object[] { app.Field<NativeWindow>("hotkeyWin").Handle, Enum.ToObject(msg, 0x0312), new IntPtr(1), IntPtr.Zero });

                AppSession.WaitUntil(() => app.Field<bool>("busyShot") && Application.OpenForms.Cast<Form>().ToList().Any(f => f.GetType().Name == "CountdownForm"));
                AppSession.WaitUntil(() => !app.Field<bool>("busyShot"));
            }
        }

        [Fact]
        public void ExitEndsTheProgramAndFreesTheBridgePort()
        {
            AppSession.NewHome();
            AppSession app = new AppSession();
            Assert.True(app.Exit());
            TcpListener port = new TcpListener(IPAddress.Loopback, 47619);
            port.Start();
            port.Stop();
        }
    }
}
