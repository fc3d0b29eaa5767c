using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace MultiFlightCompanion.Tests
{
    // The jobs that reach the community portal, here its stand-in in stubs/portal
    [Collection("companion")]
    public class PortalTests
    {
        private static string OldFile { get { return Path.Combine(AppSession.Home, "Community", "multi-flight-points", "old.txt"); } }

        private static void WriteAddon(string dir, string version)
        {
            string js = Path.Combine(dir, "multi-flight-points", "html_ui", "InGamePanels", "MultiFlightPoints", "MultiFlightPoints.js");
            Directory.CreateDirectory(Path.GetDirectoryName(js));
            byte[] padding = new byte[1500]; // the companion takes no download under 1000 bytes
            new Random().NextBytes(padding);
            File.WriteAllText(js, "const MFP_VERSION = \"" + version + "\";\n// " + Convert.ToBase64String(padding));
        }

        // Starts the companion with an installed add-on (none: no Community folder set) and the portal offering a
        // version, waits for the automatic check, then runs the assertions while the companion still runs
        private static void Check(string installed, string offered, bool goodArchive, Action<AppSession> then)
        {
            string community = Path.Combine(AppSession.NewHome(), "Community");
            if (installed != null)
            {
                WriteAddon(community, installed);
                File.WriteAllText(OldFile, "only in the old version");
            }
            new Config { CommunityPath = installed != null ? community : "", StartupConfigured = true }.Save();

            string build = Path.Combine(AppSession.Home, "build");
            if (goodArchive) WriteAddon(build, offered);
            else WriteAddon(Path.Combine(build, "wrong-folder"), offered);
            Directory.CreateDirectory(Path.Combine(AppSession.PortalDir, "download"));
            ZipFile.CreateFromDirectory(build, Path.Combine(AppSession.PortalDir, "download", "multi-flight-points-msfs2024.zip"));
            File.WriteAllText(Path.Combine(AppSession.PortalDir, "version.json"), "{\"version\":\"" + offered + "\"}");

            using (AppSession app = new AppSession())
            {
                AppSession.WaitUntil(() => AppSession.PortalLog("/version.json").Count > 0 && !app.Field<bool>("busyUpdate"));
                then(app);
            }
        }

        [Fact]
        public void AutomaticCheckReplacesTheAddonWithTheNewerOne()
        {
            Check("1.0.0", "1.2.0", true, app =>
            {
                Assert.Equal("1.2.0", app.Call<string>("GetInstalledVersion"));
                Assert.False(File.Exists(OldFile));
            });
        }

        [Fact]
        public void NothingIsInstalledWhenNotNewerWhileMsfsRunsWithoutCommunityFolderOrFromABadArchive()
        {
            Check("1.2.0", "1.2.0", true, app =>
            {
                Assert.Empty(AppSession.PortalLog("/download/"));
                Assert.True(File.Exists(OldFile));
            });

            string fakeMsfs = Path.Combine(Path.GetTempPath(), "mfc-msfs-" + Guid.NewGuid().ToString("N"), "FlightSimulator2024");
            Directory.CreateDirectory(Path.GetDirectoryName(fakeMsfs));
            File.Copy("/bin/sleep", fakeMsfs);
            using (Process msfs = Process.Start(fakeMsfs, "60"))
            {
                Check("1.0.0", "1.2.0", true, app =>
                {
                    Assert.True(app.Field<bool>("pendingUpdate"));
                    Assert.Empty(AppSession.PortalLog("/download/"));
                    Assert.Equal("1.0.0", app.Call<string>("GetInstalledVersion"));
                });
                msfs.Kill();
            }

            Check(null, "1.2.0", true, app => Assert.Empty(AppSession.PortalLog("/download/")));

            Check("1.0.0", "1.2.0", false, app =>
            {
                Assert.Single(AppSession.PortalLog("/download/"));
                Assert.Equal("1.0.0", app.Call<string>("GetInstalledVersion"));
                Assert.True(File.Exists(OldFile));
            });
        }

        [Fact]
        public void ManualCheckSaysUpToDateWithBothVersionsOrUnreachableWhenHttpsFails()
        {
            Check("1.2.0", "1.2.0", true, app =>
            {
                app.Click("Check for Add-on Updates Now");
                Form box = AppSession.WaitForForm("Multi-Flight Points");
                string text = AppSession.DialogText(box);
                Assert.Contains("You are already up to date!", text);
                Assert.Contains("Installed: v1.2.0", text);
                Assert.Contains("Latest on server: v1.2.0", text);
                AppSession.Close(box);
                AppSession.WaitUntil(() => !app.Field<bool>("busyUpdate"));

                // A failed https request (here the portal's certificate refused) is not sent again in the clear
                ServicePointManager.ServerCertificateValidationCallback = delegate { return false; };
                try
                {
                    app.Click("Check for Add-on Updates Now");
                    box = AppSession.WaitForForm("Multi-Flight Update Check");
                    Assert.Contains("Could not reach simportal.example.", AppSession.DialogText(box));
                    AppSession.Close(box);
                }
                finally { ServicePointManager.ServerCertificateValidationCallback = null; }
                Assert.Empty(AppSession.PortalLog("http://simportal.example/"));
            });
        }

        [Fact]
        public void ScreenshotIsSentWithTheBridgeTokenRefusedForALicenceAndNotSentWithoutEither()
        {
            AppSession.NewHome();
            using (AppSession app = new AppSession())
            {
                app.Click("Send Screenshot to Chat");
                Assert.False(app.Field<bool>("busyShot"));

                app.Field<Config>("cfg").LicenseCode = "MFP-AAAA-BBBB-CCCC";
                app.Click("Send Screenshot to Chat");
                AppSession.WaitUntil(() => !app.Field<bool>("busyShot"));
                Assert.Contains("\"ok\":false", AppSession.PortalLog("/api.php").Single());

                AppSession.Get("/screenshot?token=TOK-3");
                AppSession.WaitUntil(() => !app.Field<bool>("busyShot"));
                Assert.Contains("\"ok\":true", AppSession.PortalLog("/api.php")[1]);
                using (Image shot = Image.FromFile(Directory.GetFiles(Path.Combine(AppSession.PortalDir, "chat")).Single()))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, shot.RawFormat.Guid);
                    Assert.InRange(shot.Width, 1, 1280);
                }
            }
        }

        [Fact]
        public void OpenCommunityPortalHandsTheAddressToTheBrowser()
        {
            AppSession.NewHome();
            string seen = Path.Combine(AppSession.Home, "browser.txt");
            string browser = Path.Combine(AppSession.Home, "browser.sh");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > '" + seen + "'\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", browser);
            using (AppSession app = new AppSession())
            {
                app.Click("Open Community Portal");
                AppSession.WaitUntil(() => File.Exists(seen) && File.ReadAllText(seen).Trim() == "http://simportal.example/");
            }
        }
    }
}
