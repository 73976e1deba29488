/*
 * Runs end-to-end tests against the real program. A shared fixture starts Main on a background
 * thread on a free port, after removing its data folder and config.json. Each test drives that
 * server over HTTP with WebClient or a raw TCP socket and decodes the JSON replies. Tests plant
 * zip archives, folders and current-user registry values, then check what scans, the system view
 * and the check log report. Parallel runs are disabled because every test shares one server, its
 * static state and its data files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CheatDetector.Tests
{
    // Starts the program once, through its own Main, on a free port; HOME is the test run's own (see README).
    public class ProgramFixture
    {
        /// <summary>
        /// Set before the constructor body runs, so the thread started there already has it.
        /// </summary>
        public readonly int Port = FreePort();

        public ProgramFixture()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheatDetector_data");
            // Removing stored checks and config lets counts such as the check list start empty and
            // keeps the site upload off.
            if (Directory.Exists(data)) Directory.Delete(data, true);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
            // Main blocks until Ctrl+C, so it gets its own thread; as a background thread it
            // doesn't keep the test process alive when the tests end.
            Thread t = new Thread(delegate () { Program.Main(new[] { Port.ToString() }); });
            t.IsBackground = true;
            t.Start();
            // Polls up to 100 times at 100 ms, about 10 seconds; if the server never starts, the
            // constructor still returns and the tests fail on their first request.
            for (int i = 0; i < 100 && !Server.IsRunning; i++) Thread.Sleep(100);
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port; stopping the listener hands that
            // number back for the caller to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    public class ServerTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for objects, object[] for
        /// arrays and int for small whole numbers, which is why tests cast this way and compare
        /// against int literals.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Planted files and folders go under this profile folder, where the scan assertions expect
        /// to find them.
        /// </summary>
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private readonly int _port;

        public ServerTests(ProgramFixture program) { _port = program.Port; }

        private object Call(string path, object body = null)
        {
            using (WebClient wc = new WebClient())
            {
                string url = "http://127.0.0.1:" + _port + path;
                // A null body means GET; otherwise the body is serialized and sent with
                // UploadString, whose default method is POST.
                return Json.DeserializeObject(body == null ? wc.DownloadString(url) : wc.UploadString(url, Json.Serialize(body)));
            }
        }

        private Dictionary<string, object> Dict(string path, object body = null)
        {
            return (Dictionary<string, object>)Call(path, body);
        }

        // Sends the body in two pieces, as a slow network can deliver it.
        private Dictionary<string, object> PostInTwoPieces(string path, object body)
        {
            byte[] json = Encoding.UTF8.GetBytes(Json.Serialize(body));
            // Connection: close makes the server end the connection after replying, which lets
            // ReadToEnd below finish.
            byte[] head = Encoding.ASCII.GetBytes("POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + _port + "\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n");
            using (TcpClient c = new TcpClient("127.0.0.1", _port))
            {
                NetworkStream s = c.GetStream();
                s.Write(head, 0, head.Length);
                // The first 5 bytes go out, then after a 300 ms pause the rest, so the server must
                // keep reading until Content-Length bytes arrive; a 17-byte body arrives as 5 then
                // 12.
                s.Write(json, 0, 5);
                Thread.Sleep(300);
                s.Write(json, 5, json.Length - 5);
                string reply = new StreamReader(s).ReadToEnd();
                // The JSON body starts after the blank line ending the headers; the +4 skips that
                // CRLF CRLF.
                return (Dictionary<string, object>)Json.DeserializeObject(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
            }
        }

        /// <summary>
        /// Each entry spec is "name" or "name=text", with "x" as the default content, and an empty
        /// spec list gives an empty archive. Create mode refuses a file that already exists, so
        /// each planted path must be new.
        /// </summary>
        private static string Plant(string relative, params string[] zipEntries)
        {
            string path = Path.Combine(Home, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string e in zipEntries)
                {
                    string[] nameText = e.Split('=');
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(nameText[0]).Open())) w.Write(nameText.Length > 1 ? nameText[1] : "x");
                }
            }
            return path;
        }

        private object[] Scan(string game, bool checkSecondStartRefused = false)
        {
            // Starting is sent as a split body. The optional second POST must be refused while the
            // first scan still runs.
            Assert.Equal(true, PostInTwoPieces("/api/scan", new Dictionary<string, object> { { "game", game } })["started"]);
            if (checkSecondStartRefused) Assert.Equal(false, Dict("/api/scan", new Dictionary<string, object> { { "game", game } })["started"]);
            Dictionary<string, object> status = Dict("/api/status");
            // Polls every 100 ms up to 600 times, about a minute, until the phase is done or
            // error.
            for (int i = 0; i < 600 && (string)status["phase"] != "done" && (string)status["phase"] != "error"; i++)
            {
                Thread.Sleep(100);
                status = Dict("/api/status");
            }
            Assert.Equal("done", status["phase"]);
            Assert.Equal(100, status["progress"]);
            return (object[])status["findings"];
        }

        private static Dictionary<string, object> Finding(object[] findings, string path)
        {
            // Matches the exact path only; the null result for an absent path lets tests assert
            // that a file was not reported.
            foreach (object o in findings)
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                if ((string)f["path"] == path) return f;
            }
            return null;
        }

        private static void AssertFinding(object[] findings, string path, string method, string severity, string game)
        {
            Dictionary<string, object> f = Finding(findings, path);
            Assert.True(f != null, "not found: " + path);
            Assert.Equal(method, f["method"]);
            // The severity comes back under the key "s".
            Assert.Equal(severity, f["s"]);
            Assert.Equal(game, f["game"]);
        }

        private void Restart(string siteApi, string token)
        {
            // Writes a config with the site address and session token, then starts the server
            // again on the same port. The resource reader and database text come from Server's
            // private static fields by reflection, since the test cannot reach Main's locals.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"),
                Json.Serialize(new Dictionary<string, object> { { "siteApi", siteApi }, { "sessionToken", token } }));
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            Server.Start(_port, (Func<string, byte[]>)typeof(Server).GetField("_www", flags).GetValue(null), (string)typeof(Server).GetField("_dbJson", flags).GetValue(null));
        }

        [Fact]
        public void StartedProgramServesApiPageAnd404()
        {
            // The 11 signatures come from the embedded db.json.
            Assert.Equal(11, Dict("/api/cheats")["total"]);

            HttpWebResponse page = (HttpWebResponse)WebRequest.Create("http://127.0.0.1:" + _port + "/").GetResponse();
            Assert.StartsWith("text/html", page.ContentType);
            using (StreamReader r = new StreamReader(page.GetResponseStream())) Assert.Contains("Skanerlash", r.ReadToEnd());

            // GetResponse throws a WebException for a 404, so the status is read from the
            // exception's response.
            WebException e = Assert.Throws<WebException>(delegate () { WebRequest.Create("http://127.0.0.1:" + _port + "/no/such.js").GetResponse(); });
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void ScanFindsFileFolderAndRunValueWithStatus()
        {
            string file = Plant(@"Downloads/wurst-client.jar");
            string folder = Path.Combine(Home, "Documents", "LiquidBounce");
            Directory.CreateDirectory(folder);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("Clicker", @"C:\Tools\OPAutoClicker.exe");

            // Short-lived processes keep starting and ending while the scan lists processes.
            bool scanned = false;
            // Launches sleep processes nonstop until the scan returns, so the process listing
            // meets processes that exit mid-scan. The flag is set in finally, so the thread stops
            // even when the scan fails.
            Thread churn = new Thread(delegate () { while (!scanned) Process.Start("sleep", "0.01"); });
            churn.IsBackground = true;
            churn.Start();
            object[] findings;
            try { findings = Scan("Minecraft"); }
            finally { scanned = true; }

            AssertFinding(findings, file, "Fayl", "critical", "Minecraft");
            AssertFinding(findings, folder, "Papka", "critical", "Minecraft");
            AssertFinding(findings, @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run\Clicker", "Registry", "medium", "Universal");
        }

        [Fact]
        public void ScanRulesJarContentsGameFilterAndSingleRun()
        {
            // Three suspicious jars, one plain mod jar, one Minecraft name match and one universal
            // exe. The scan below asks for CS2, yet the assertions expect jar-content findings
            // tagged Minecraft and no finding for wurst.jar. So the game filter applies to name
            // rules but not to jar contents.
            string structure = Plant(@"Desktop/mods/optimizer.jar", "mod_d.class", "addon3.json");
            string randomRoot = Plant(@"Desktop/mods/utility.jar", "mod_d.class", "a8f3k2q9/Main.class");
            string marked = Plant(@"Desktop/mods/utils.jar", "readme.txt=made by patlozer");
            string plain = Plant(@"Desktop/mods/sodium.jar", "fabric.mod.json", "net/sodium/Sodium.class");
            string otherGame = Plant(@"Desktop/wurst.jar");
            string universal = Plant(@"Desktop/CheatEngine.exe");

            object[] findings = Scan("CS2", true);

            AssertFinding(findings, structure, "JAR ichi", "critical", "Minecraft");
            // The pattern lists the matched entry names in the order they were planted.
            Assert.StartsWith("struktura: mod_d.class, addon3.json", (string)Finding(findings, structure)["pattern"]);
            AssertFinding(findings, randomRoot, "JAR ichi", "critical", "Minecraft");
            // A root folder with a random-looking name, here a8f3k2q9, is reported next to the
            // structure match.
            Assert.Equal("struktura: mod_d.class, random root: a8f3k2q9", Finding(findings, randomRoot)["pattern"]);
            // A text entry inside the jar is enough to flag it, with no suspicious class names.
            AssertFinding(findings, marked, "JAR ichi", "critical", "Minecraft");
            Assert.Null(Finding(findings, plain));
            Assert.Null(Finding(findings, otherGame));
            AssertFinding(findings, universal, "Fayl", "high", "Universal");
        }

        [Fact]
        public void CheatsListsCountsAndNames()
        {
            Dictionary<string, object> cheats = Dict("/api/cheats");
            Dictionary<string, object> byGame = (Dictionary<string, object>)cheats["byGame"];
            Dictionary<string, object> bySeverity = (Dictionary<string, object>)cheats["bySeverity"];
            object[] list = (object[])cheats["list"];
            // 6 Minecraft plus 5 Universal, and severities 6+2+1+1+1, both total the 11
            // signatures.
            Assert.Equal(6, byGame["Minecraft"]);
            Assert.Equal(5, byGame["Universal"]);
            Assert.Equal(new object[] { 6, 2, 1, 1, 1 }, new[] { bySeverity["critical"], bySeverity["high"], bySeverity["medium"], bySeverity["low"], bySeverity["info"] });
            Assert.Equal(11, list.Length);
            // Index 2 relies on the list keeping db.json's order.
            Dictionary<string, object> meteor = (Dictionary<string, object>)list[2];
            Assert.Equal("meteor client", meteor["name"]);
            Assert.Equal("Minecraft", meteor["g"]);
            Assert.Equal("Hack Client", meteor["t"]);
            Assert.Equal("critical", meteor["s"]);
        }

        [Fact]
        public void SystemShowsMachineProcessesAndApps()
        {
            string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            // TLauncher must appear among the apps and the Microsoft-named entry must not, so the
            // app list filters by display name.
            using (RegistryKey app = Registry.CurrentUser.CreateSubKey(uninstall + @"\TestLauncher")) app.SetValue("DisplayName", "TLauncher");
            using (RegistryKey app = Registry.CurrentUser.CreateSubKey(uninstall + @"\TestRuntime")) app.SetValue("DisplayName", "Microsoft Test Runtime");

            Dictionary<string, object> sys = Dict("/api/system");

            Assert.Equal(11, sys["signatureCount"]);
            Assert.False(string.IsNullOrEmpty((string)((Dictionary<string, object>)sys["cpu"])["name"]));
            Assert.True(Convert.ToDouble(((Dictionary<string, object>)sys["ram"])["total"]) > 0);
            Assert.True(Convert.ToInt64(sys["uptime"]) > 0);
            List<object> ids = new List<object>();
            foreach (object p in (object[])sys["processes"]) ids.Add(((Dictionary<string, object>)p)["id"]);
            // The test process itself must be among the listed processes.
            Assert.Contains(Process.GetCurrentProcess().Id, ids);
            string apps = Json.Serialize(sys["apps"]);
            Assert.Contains("TLauncher", apps);
            Assert.DoesNotContain("Microsoft Test Runtime", apps);
        }

        [Fact]
        public void OpenFileSelectsExistingAndRefusesMissing()
        {
            string file = Plant(@"Downloads/found.jar");
            // The path is escaped because it goes in the query string.
            Assert.Equal(true, Dict("/api/open_file?path=" + Uri.EscapeDataString(file))["ok"]);

            string missing = Path.Combine(Home, "missing.jar");
            Dictionary<string, object> r = Dict("/api/open_file?path=" + Uri.EscapeDataString(missing));
            Assert.Equal(false, r["ok"]);
            // Missing files are reported with ok false and a message that ends with the full path.
            Assert.Equal("Fayl topilmadi: " + missing, r["msg"]);
        }

        [Fact]
        public void SubmitAndListChecksLocally()
        {
            using (WebClient page = new WebClient())
            {
                // A request whose Origin is the server's own page is accepted, while another
                // origin gets 403; the later search for "forged" shows that one was never stored.
                page.Headers["Origin"] = "http://127.0.0.1:" + _port;
                Assert.Contains("\"ok\":true", page.UploadString("http://127.0.0.1:" + _port + "/api/submit_check", "{\"nick\":\"from_page\"}"));
                page.Headers["Origin"] = "http://other.example";
                WebException e = Assert.Throws<WebException>(delegate () { page.UploadString("http://127.0.0.1:" + _port + "/api/submit_check", "{\"nick\":\"forged\"}"); });
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
            }
            // A request with no Origin header is also accepted. With no site configured, the check
            // is stored locally.
            Dictionary<string, object> found = Dict("/api/submit_check", new Dictionary<string, object> {
                { "nick", "Ali_Pro" }, { "game", "Minecraft" }, { "status", "found" }, { "server", "Welrivia" },
                { "details", new object[] { new Dictionary<string, object> { { "name", "wurst" } } } }
            });
            Assert.Equal(true, found["ok"]);
            Assert.Equal(true, found["local"]);
            Assert.Equal(true, PostInTwoPieces("/api/submit_check", new Dictionary<string, object> { { "nick", "vali" }, { "game", "CS2" }, { "status", "clean" } })["ok"]);
            Assert.Empty((object[])Call("/api/checks?q=forged"));

            // Local checks are written to checks_local.json in the data folder the fixture
            // cleared.
            Assert.Contains("Ali_Pro", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheatDetector_data", "checks_local.json")));
            object[] all = (object[])Call("/api/checks");
            Dictionary<string, object> newest = (Dictionary<string, object>)all[0];
            Dictionary<string, object> older = (Dictionary<string, object>)all[1];
            // Checks are listed newest first. Status found becomes review_status needs_review,
            // while clean stays clean.
            Assert.Equal(new object[] { "vali", "clean" }, new[] { newest["nick"], newest["review_status"] });
            // The stored check keeps the id returned on submit, with total 1 for the single
            // details entry that was sent.
            Assert.Equal(new object[] { "Ali_Pro", "needs_review", found["id"], 1 }, new[] { older["nick"], older["review_status"], older["id"], older["total"] });

            // _PRO matches Ali_Pro but not vali, so the nick search ignores case; cs2 matching CS2
            // shows the game filter ignores case too.
            object[] byNick = (object[])Call("/api/checks?q=_PRO");
            Assert.Single(byNick);
            Assert.Equal("Ali_Pro", ((Dictionary<string, object>)byNick[0])["nick"]);
            Assert.Equal("vali", ((Dictionary<string, object>)((object[])Call("/api/checks?game=cs2"))[0])["nick"]);
        }

        [Fact]
        public void SiteApiBranchesKeepChecksLocal()
        {
            // A free port that nothing listens on, so any upload to it fails.
            string closed = "://127.0.0.1:" + ProgramFixture.FreePort() + "/api/checks";
            Dictionary<string, object> check = new Dictionary<string, object> { { "nick", "site_user" }, { "game", "Minecraft" }, { "status", "found" } };
            try
            {
                // A plain-http site address is refused before sending, and the check is still
                // saved locally with a note.
                Restart("http" + closed, "secret");
                Dictionary<string, object> r = Dict("/api/submit_check", check);
                Assert.Equal(true, r["local"]);
                Assert.StartsWith("Server faqat HTTPS qabul qiladi", (string)r["note"]);

                // An empty token skips the upload with its own note.
                Restart("https" + closed, "");
                Assert.StartsWith("Session token yo'q", (string)Dict("/api/submit_check", check)["note"]);

                // With https and a token the upload is tried, fails against the closed port, and
                // the check is kept locally.
                Restart("https" + closed, "secret");
                r = Dict("/api/submit_check", check);
                Assert.Equal(true, r["local"]);
                Assert.StartsWith("Serverga yuborilmadi (lokal saqlandi): ", (string)r["note"]);
                object[] list = (object[])Call("/api/checks?q=site_user");
                // Each of the three submits was stored locally, and the newest comes first.
                Assert.Equal(3, list.Length);
                Assert.Equal(r["id"], ((Dictionary<string, object>)list[0])["id"]);
            }
            finally { Restart("", ""); }
        }
    }
}
