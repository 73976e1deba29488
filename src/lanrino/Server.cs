using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CheatDetector
{
    public static class Server
    {
        /// <summary>
        /// Assigned only in EnsureRunning after Start succeeds. Stop calls Stop on it, which makes
        /// the blocking GetContext in Loop throw and so ends the loop.
        /// </summary>
        private static HttpListener _listener;
        private static Thread _thread;
        /// <summary>
        /// Volatile because Loop reads it on the listener thread, while EnsureRunning and Stop
        /// write it from other threads, and both the first check in EnsureRunning and Stop run
        /// without a lock.
        /// </summary>
        private static volatile bool _running;
        private static int _port;
        private static Func<string, byte[]> _www;
        /// <summary>
        /// Raw signature JSON. It is parsed again on every scan and on every /api/cheats request
        /// rather than kept in parsed form.
        /// </summary>
        private static string _dbJson;
        /// <summary>
        /// Guards only the start sequence in EnsureRunning, so two callers cannot both create a
        /// listener.
        /// </summary>
        private static readonly object Lock = new object();

        // scan state
        private static volatile bool _scanRunning;
        /// <summary>
        /// Percentage from 0 to 100. It is written only under StateLock, through SetState or
        /// StartScan.
        /// </summary>
        private static int _progress;
        private static string _phaseName = "idle";
        /// <summary>
        /// Set once the findings list has reached its 500-entry cap, and reset by StartScan.
        /// </summary>
        private static bool _maxHit;
        /// <summary>
        /// Game chosen by the client for the current scan. Null or empty means every signature is
        /// kept.
        /// </summary>
        private static string _game;
        /// <summary>
        /// Holds one dictionary per hit and is changed only under StateLock, by StartScan and
        /// AddFinding.
        /// </summary>
        private static readonly List<object> _findings = new List<object>();
        /// <summary>
        /// Guards the scan state fields, the findings list and the swap of the _regexes reference.
        /// </summary>
        private static readonly object StateLock = new object();
        private static DateTime _scanStart;
        /// <summary>
        /// Replaced as a whole by ScanWorker after compiling. TestName copies the reference under
        /// the lock and then iterates without it, which holds up because a published list is never
        /// changed afterwards.
        /// </summary>
        private static List<Reg> _regexes = new List<Reg>();

        /// <summary>
        /// Empty means local mode. SiteApiReady also requires the value to start with "http".
        /// </summary>
        private static string _siteApi = "";
        /// <summary>
        /// Fallback token from config.json. A token sent in the submit request body takes
        /// precedence over it.
        /// </summary>
        private static string _sessionToken = "";
        /// <summary>
        /// Sent as app_version in submitted payloads and in the submit User-Agent.
        /// </summary>
        private static string _appVersion = "1.0.0";
        /// <summary>
        /// Guards _localChecks and the checks_local.json file. Every read and write of either
        /// happens inside this lock.
        /// </summary>
        private static readonly object LocalLock = new object();
        /// <summary>
        /// Kept newest first, because SaveLocalCheck inserts at index 0.
        /// </summary>
        private static List<object> _localChecks = new List<object>();
        /// <summary>
        /// One serializer shared by all threads. MaxJsonLength is raised so that a large signature
        /// database or findings list is not rejected by the default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static string LocalChecksPath
        {
            // The path is resolved against the executable's base directory, not the current
            // working directory, so it stays the same however the process is launched.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheatDetector_data", "checks_local.json"); }
        }

        /// <summary>
        /// Reports whether a listener was started and not yet stopped. It says nothing about scan
        /// state.
        /// </summary>
        public static bool IsRunning { get { return _running; } }

        /// <summary>
        /// The order matters: config and local checks are loaded before the listener starts
        /// accepting requests, so the first request already sees them.
        /// </summary>
        public static void Start(int port, Func<string, byte[]> www, string dbJson)
        {
            _port = port;
            _www = www;
            _dbJson = dbJson;
            LoadConfig();
            LoadLocalChecks();
            try
            {
                // Only the length of the top-level array is counted here. Entries with no
                // patterns, which ScanWorker drops, are still included in the count.
                object[] arr = Json.Deserialize<object[]>(dbJson);
                dbCount = arr == null ? 0 : arr.Length;
            }
            catch { dbCount = 0; }
            // This is the only place Start reaches the listener. A failed bind is logged inside
            // EnsureRunning and does not throw here.
            EnsureRunning();
        }

        /// <summary>
        /// A missing file keeps the defaults. A parse or read error is logged, and any fields
        /// already assigned before the error keep their new values.
        /// </summary>
        private static void LoadConfig()
        {
            try
            {
                string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (!File.Exists(cfg)) return;
                Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfg));
                if (d == null) return;
                // Convert.ToString turns a JSON null into an empty string, so a null siteApi still
                // means local mode.
                if (d.ContainsKey("siteApi")) _siteApi = Convert.ToString(d["siteApi"]);
                if (d.ContainsKey("sessionToken")) _sessionToken = Convert.ToString(d["sessionToken"]);
                // The log shows the API address but only whether a token is set, never the token
                // itself.
                Program.Log("Config yuklandi: siteApi=" + (_siteApi == "" ? "(lokal rejim)" : _siteApi) + ", sessionToken=" + (_sessionToken == "" ? "(yo'q)" : "kiritilgan"));
            }
            catch (Exception e) { Program.Log("Config error: " + e.Message); }
        }

        /// <summary>
        /// A missing file leaves the current list as it is. A JSON null gives an empty list, and a
        /// parse failure keeps the previous list.
        /// </summary>
        private static void LoadLocalChecks()
        {
            lock (LocalLock)
            {
                try
                {
                    string p = LocalChecksPath;
                    if (File.Exists(p))
                    {
                        object[] arr = Json.Deserialize<object[]>(File.ReadAllText(p));
                        _localChecks = arr == null ? new List<object>() : new List<object>(arr);
                        Program.Log("Lokal proverkalar yuklandi: " + _localChecks.Count);
                    }
                }
                catch (Exception e) { Program.Log("Local checks load: " + e.Message); }
            }
        }

        /// <summary>
        /// Rewrites the whole file with the full list. SaveLocalCheck calls it while already
        /// holding LocalLock, and C# lock is re-entrant, so the nested lock does not block.
        /// </summary>
        private static void SaveLocalChecks()
        {
            lock (LocalLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(LocalChecksPath);
                    // Creates CheatDetector_data on the first save. A write failure is only
                    // logged, so the in-memory list can hold entries the file lacks.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(LocalChecksPath, Json.Serialize(_localChecks));
                }
                catch (Exception e) { Program.Log("Local checks save: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns the highest numeric id plus one. Missing or non-numeric ids are ignored, and an
        /// empty list gives 1; for example, ids 3, 7 and "x" give 8. The caller must hold
        /// LocalLock, as SaveLocalCheck does.
        /// </summary>
        private static int NextLocalId()
        {
            int max = 0;
            foreach (object o in _localChecks)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                int v; if (d != null && d.ContainsKey("id") && int.TryParse(Convert.ToString(d["id"]), out v) && v > max) max = v;
            }
            return max + 1;
        }

        private static string GetString(Dictionary<string, object> d, string key, string def)
        {
            // Returns def for a null dictionary or a missing key. A key that is present with a
            // JSON null value yields an empty string instead, because Convert.ToString(object)
            // returns "" for null.
            return (d != null && d.ContainsKey(key)) ? (Convert.ToString(d[key]) ?? def) : def;
        }

        public static void EnsureRunning()
        {
            // Double-checked start: the unlocked check is the fast path, and the second check
            // under Lock stops two threads from each creating a listener.
            if (_running) return;
            lock (Lock)
            {
                if (_running) return;
                try
                {
                    HttpListener l = new HttpListener();
                    l.Prefixes.Add("http://127.0.0.1:" + _port + "/");
                    l.Start();
                    _listener = l;
                    // The flag is set only after Start succeeded. On any failure it stays false,
                    // so a later EnsureRunning call tries again.
                    _running = true;
                    _thread = new Thread(Loop);
                    // Background thread, so the listener does not keep the process alive on exit.
                    _thread.IsBackground = true;
                    _thread.Start();
                    Program.Log("Native server started on " + _port);
                }
                catch (Exception e) { Program.Log("Server start failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Clears the flag before stopping the listener, so Loop exits on the GetContext exception.
        /// It does not join the thread, and a later EnsureRunning creates a fresh listener.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        /// <summary>
        /// A single thread handles requests one at a time. A slow handler, such as the WMI queries
        /// in /api/system or a site API call waiting up to 4 seconds, delays every other request.
        /// </summary>
        private static void Loop()
        {
            while (_running)
            {
                HttpListenerContext ctx = null;
                // GetContext blocks until a request arrives. It throws once the listener is
                // stopped, which ends the loop.
                try { ctx = _listener.GetContext(); }
                catch { break; }
                // A handler exception is logged, and the finally block still closes the response,
                // so the client never hangs.
                try { Handle(ctx); }
                catch (Exception e) { Program.Log("Request error: " + e.Message); }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        /// <summary>
        /// Routes by exact absolute path. Only /api/scan and /api/submit_check need POST; the other
        /// /api paths answer any method, and every unknown path falls through to static files.
        /// </summary>
        private static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            string path = req.Url.AbsolutePath;

            // Boshqa sayt sahifasidan kelgan POST rad etiladi (brauzer Origin sarlavhasini yuboradi)
            string origin = req.Headers["Origin"];
            if (req.HttpMethod == "POST" && origin != null && origin != "http://127.0.0.1:" + _port)
            {
                resp.StatusCode = 403;
                SendJson(resp, new Dictionary<string, object> { { "ok", false }, { "error", "Ruxsat yo'q: so'rov boshqa sahifadan keldi" } });
                return;
            }

            if (path == "/api/scan" && req.HttpMethod == "POST")
            {
                // POST body: { game: "..." } — userning tanlagan o'yini
                string g = null;
                // The body is read only when Content-Length is positive. Without it, or with bad
                // JSON, g stays null and the scan uses all games.
                if (req.ContentLength64 > 0)
                {
                    try
                    {
                        Dictionary<string, object> b = Json.Deserialize<Dictionary<string, object>>(ReadBody(req));
                        if (b != null && b.ContainsKey("game")) g = Convert.ToString(b["game"]);
                    }
                    catch { }
                }
                // False means a scan was already running. The response still reports running, so
                // the page can keep polling status.
                bool started = StartScan(g);
                SendJson(resp, new Dictionary<string, object> { { "started", started }, { "running", _scanRunning }, { "game", g } });
            }
            else if (path == "/api/status")
                SendJson(resp, StatusResponse());
            else if (path == "/api/cheats")
                SendJson(resp, CheatsResponse());
            else if (path == "/api/system")
                SendJson(resp, SysInfo());
            else if (path == "/api/checks")
            {
                // Missing query values become empty strings, which FetchChecks and LocalChecks
                // treat as "no filter".
                string q = req.QueryString["q"] ?? "";
                string g = req.QueryString["game"] ?? "";
                SendJson(resp, FetchChecks(q, g));
            }
            else if (path == "/api/submit_check" && req.HttpMethod == "POST")
            {
                // SubmitCheck throws on a body that is not valid JSON. Loop catches and logs that,
                // and the client gets an empty response.
                SendJson(resp, SubmitCheck(ReadBody(req)));
            }
            else if (path == "/api/open_file")
            {
                // Faylni Explorer da belgilab ko'rsatish
                string p = req.QueryString["path"] ?? "";
                bool opened = false;
                string msg = "";
                // File.Exists is false for directories and missing paths, so only existing files
                // are opened. The path is quoted inside the /select argument so that spaces
                // survive.
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                {
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"")); opened = true; }
                    catch (Exception e) { msg = e.Message; }
                }
                else
                    msg = "Fayl topilmadi: " + p;
                SendJson(resp, new Dictionary<string, object> { { "ok", opened }, { "msg", msg } });
            }
            else
                ServeStatic(path, resp);
        }

        private static void SendJson(HttpListenerResponse resp, object obj)
        {
            // The whole JSON is built in memory first, so the length is known before writing.
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(obj));
            resp.ContentType = "application/json; charset=utf-8";
            // Content length is set before the first write, because HttpListener needs either a
            // length or chunking decided before output starts.
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            // A zero or unknown length yields an empty string, which callers then parse as JSON.
            if (req.ContentLength64 <= 0) return "";
            try
            {
                // Reads exactly Content-Length bytes and decodes them as UTF-8. The BinaryReader
                // is not disposed, which leaves the request stream for HttpListener to close.
                byte[] b = new BinaryReader(req.InputStream).ReadBytes((int)req.ContentLength64);
                return Encoding.UTF8.GetString(b);
            }
            catch { return ""; }
        }

        // Config.json dagi siteApi http bilan boshlansa — sayt API ishlatiladi.
        private static bool SiteApiReady()
        {
            // The scheme test is case-sensitive, so a value starting with "HTTP" counts as local
            // mode.
            return !string.IsNullOrEmpty(_siteApi) && _siteApi.StartsWith("http");
        }

        // /api/submit_check POST body — ALWAYS saqlaydi lokal (moderator signal). Token bo'lsa — site ham.
        private static Dictionary<string, object> SubmitCheck(string body)
        {
            // A JSON null body becomes an empty dictionary, so every field below falls back to its
            // default.
            Dictionary<string, object> obj = Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            // The local save happens first, so the entry exists whatever happens with the site
            // API.
            Dictionary<string, object> local = SaveLocalCheck(obj);
            // SaveLocalCheck always sets a note, so this check only guards the lookup.
            string note = local.ContainsKey("note") ? Convert.ToString(local["note"]) : "";
            // In local mode none of the branch below runs, and the note from SaveLocalCheck stays.
            if (SiteApiReady())
            {
                // SECURITY: HTTPS only — HTTP session token jo'natmaydi
                if (!_siteApi.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    note = "Server faqat HTTPS qabul qiladi, natija lokal saqlandi (" + _siteApi + ")";
                }
                else
                {
                    // Token: request'da kelsa shuni, bo'lmasa config.json'dagisi
                    string token = Convert.ToString(obj.ContainsKey("token") ? obj["token"] : null).Trim();
                    if (string.IsNullOrEmpty(token)) token = _sessionToken;
                    if (string.IsNullOrEmpty(token))
                    {
                        note = "Session token yo'q — natija faqat lokal saqlandi (moderator signali).";
                    }
                    else
                    {
                        // Called only with an HTTPS address and a non-empty token.
                        Dictionary<string, object> srv = SubmitToServer(obj, token);
                        bool ok = srv != null && srv.ContainsKey("ok") && Convert.ToBoolean(srv["ok"]);
                        // On success the server's reply is returned, tagged with the local id. The
                        // local note is dropped.
                        if (ok) { srv["local"] = true; srv["local_id"] = local["id"]; return srv; }
                        // The server's error text is shown when present. A null reply falls back
                        // to a fixed message.
                        note = "Serverga yuborilmadi (lokal saqlandi): " + Convert.ToString(srv != null && srv.ContainsKey("error") ? srv["error"] : "server chiqmadi");
                    }
                }
                // Replaces the note from SaveLocalCheck in all three non-success cases.
                local["note"] = note;
            }
            return local;
        }

        /// <summary>
        /// POSTs a JSON payload to the site API and waits at most 4 seconds. It returns the
        /// server's dictionary with local=false only when the reply has a truthy ok; every other
        /// outcome becomes ok=false with an error text.
        /// </summary>
        private static Dictionary<string, object> SubmitToServer(Dictionary<string, object> obj, string token)
        {
            try
            {
                // action=submit — xavfsiz yo'l, moderator ko'rigidan o'tadi
                object details = (obj != null && obj.ContainsKey("details") && obj["details"] != null) ? obj["details"] : new object[0];
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    { "action", "submit" }, { "token", token },
                    { "nick", GetString(obj, "nick", "") }, { "game", GetString(obj, "game", "") },
                    { "details", details },
                    { "server", GetString(obj, "server", "Welrivia") }, { "app_version", _appVersion }
                };
                using (WebClient wc = new WebClient())
                {
                    // Setting Proxy to null makes the request go direct, ignoring the system proxy
                    // settings.
                    wc.Proxy = null;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    wc.Headers[HttpRequestHeader.UserAgent] = "Welrivia-Cheat-Detector/" + _appVersion;
                    string resp = null;
                    // resp is assigned inside the task and read only after Wait returns true, so
                    // it is set by then.
                    Task<string> t = Task.Run(delegate { return (resp = wc.UploadString(_siteApi, "POST", Json.Serialize(payload))); });
                    // On timeout a TimeoutException is thrown, and the catch below turns it into
                    // ok=false with that message.
                    if (!t.Wait(4000)) throw new TimeoutException("site api timeout");
                    // An exception inside the task reaches here from Wait as an
                    // AggregateException, so the error text is that wrapper's message. A non-JSON
                    // reply throws here as well.
                    Dictionary<string, object> r = Json.Deserialize<Dictionary<string, object>>(resp);
                    if (r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        r["local"] = false;
                        return r;
                    }
                    // An ok=false reply from the server passes its own error text through to
                    // SubmitCheck's note.
                    return new Dictionary<string, object> { { "ok", false }, { "error", (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "server javobi noto'g'ri" } };
                }
            }
            catch (Exception e)
            {
                Program.Log("Submit to server failed: " + e.Message);
                return new Dictionary<string, object> { { "ok", false }, { "error", e.Message } };
            }
        }

        /// <summary>
        /// Stores a normalized entry under LocalLock and returns a short result rather than the
        /// entry itself. Any status other than exactly "clean" becomes "found" with review status
        /// "needs_review"; for example, "Clean" gives found/needs_review, while "clean" gives
        /// clean/clean.
        /// </summary>
        private static Dictionary<string, object> SaveLocalCheck(Dictionary<string, object> obj)
        {
            lock (LocalLock)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                int id = NextLocalId();
                string nick = GetString(obj, "nick", "").Trim();
                string game = GetString(obj, "game", "").Trim();
                string userStatus = GetString(obj, "status", "found") == "clean" ? "clean" : "found";
                string reviewStatus = userStatus == "clean" ? "clean" : "needs_review";
                // The details object is stored exactly as received. A missing or null value
                // becomes an empty array.
                object details = (obj != null && obj.ContainsKey("details") && obj["details"] != null) ? obj["details"] : new object[0];
                int total = 0;
                try
                {
                    // Counts details whether the serializer produced an object[] or an ArrayList.
                    // Any other shape, such as an object or a string, leaves total at 0.
                    object[] arr = details as object[];
                    if (arr != null) total = arr.Length;
                    else
                    {
                        ArrayList al = details as ArrayList;
                        if (al != null) total = al.Count;
                    }
                }
                catch { }
                entry["id"] = id;
                entry["nick"] = nick;
                entry["game"] = game;
                entry["status"] = userStatus;
                entry["review_status"] = reviewStatus;
                entry["server"] = GetString(obj, "server", "Welrivia");
                // Both timestamps use local time. The date field is day-only, for grouping.
                entry["date"] = DateTime.Now.ToString("yyyy-MM-dd");
                entry["created_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                entry["details"] = details;
                entry["total"] = total;
                // Inserting at index 0 keeps the newest entry first, which is the order
                // LocalChecks returns.
                _localChecks.Insert(0, entry);
                // The file is rewritten on every submission while the lock is still held, so the
                // list and the file stay in step unless the write fails.
                SaveLocalChecks();
                Program.Log("Proverka lokal saqlandi: " + nick + " (" + userStatus + "/" + reviewStatus + ")");
                return new Dictionary<string, object> {
                    { "ok", true }, { "id", id }, { "local", true },
                    { "note", "Moderator ko'rigi signali sifatida shu kompyuterda saqlandi." }
                };
            }
        }

        // Data source: sayt API — proverkalar faqat public API orqali olinadi.
        // Fallback: mahalliy saqlangan proverkalar (SubmitCheck dan yozilgan).
        private static List<object> FetchChecks(string q, string game)
        {
            // With a site API configured, fetches up to 300 checks, adding q and game as escaped
            // query parameters. A failure, a timeout or a reply that is not an array all fall back
            // to the local list.
            if (SiteApiReady())
            {
                try
                {
                    // Parameters are appended straight after the configured address, starting with
                    // "?".
                    string url = _siteApi + "?limit=300";
                    if (!string.IsNullOrEmpty(q)) url += "&q=" + Uri.EscapeDataString(q);
                    if (!string.IsNullOrEmpty(game)) url += "&game=" + Uri.EscapeDataString(game);
                    using (WebClient wc = new WebClient())
                    {
                        wc.Proxy = null;
                        wc.Headers[HttpRequestHeader.UserAgent] = "Welrivia-Cheat-Detector/1.0";
                        string resp = null;
                        // The download runs in a task so that Wait can bound it to 4 seconds. A
                        // timeout throws and falls back to the local list.
                        Task<string> t = Task.Run(delegate { return (resp = wc.DownloadString(url)); });
                        if (!t.Wait(4000)) throw new TimeoutException("site api timeout");
                        object[] arr = Json.Deserialize<object[]>(resp);
                        // A JSON null reply gives null here. An object reply throws inside
                        // Deserialize. Both end in the local fallback.
                        if (arr != null) return new List<object>(arr);
                        Program.Log("Fetch checks: noto'g'ri javob, lokal ko'rsatiladi");
                    }
                }
                catch (Exception e) { Program.Log("Fetch checks failed, lokal ko'rsatiladi: " + e.Message); }
            }
            return LocalChecks(q, game);
        }

        /// <summary>
        /// Filters the local list under LocalLock. q matches as a case-insensitive substring of
        /// nick, and game must equal the stored game ignoring case. Empty filters match everything;
        /// for example, q "ab" matches nick "xAbc". The stored dictionaries themselves are
        /// returned, not copies.
        /// </summary>
        private static List<object> LocalChecks(string q, string game)
        {
            lock (LocalLock)
            {
                List<object> result = new List<object>();
                // The query is trimmed and lowercased once. Each nick is lowercased the same way,
                // with ToLower using the current culture.
                string query = (q ?? "").Trim().ToLower();
                foreach (object o in _localChecks)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    if (query != "" && ((Convert.ToString(d["nick"]) ?? "").ToLower().IndexOf(query) < 0)) continue;
                    if (!string.IsNullOrEmpty(game) && !string.Equals(Convert.ToString(d["game"]), game, StringComparison.OrdinalIgnoreCase)) continue;
                    result.Add(d);
                }
                return result;
            }
        }

        private static void ServeStatic(string path, HttpListenerResponse resp)
        {
            string name;
            // An empty path is included alongside "/" so the root always resolves to the index
            // page.
            if (path == "/" || path == "" || path == "/index.html") name = "www.index.html";
            else name = "www." + path.TrimStart('/').Replace('/', '.');

            byte[] data = null;
            try { if (_www != null) data = _www(name); }
            catch { }

            if (data == null)
            {
                resp.StatusCode = 404;
                resp.ContentLength64 = 0;
                return;
            }

            // The content type comes from the extension of the mapped name, which is the same as
            // the extension in the URL.
            string ext = Path.GetExtension(name).ToLowerInvariant();
            string ct;
            if (ext == ".html") ct = "text/html; charset=utf-8";
            else if (ext == ".js") ct = "application/javascript; charset=utf-8";
            else if (ext == ".css") ct = "text/css; charset=utf-8";
            else if (ext == ".svg") ct = "image/svg+xml";
            else if (ext == ".png") ct = "image/png";
            else if (ext == ".jpg" || ext == ".jpeg") ct = "image/jpeg";
            else if (ext == ".webp") ct = "image/webp";
            else if (ext == ".ico") ct = "image/x-icon";
            else if (ext == ".json") ct = "application/json; charset=utf-8";
            else ct = "application/octet-stream";
            resp.ContentType = ct;
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
        }

        // ---------- Scan logic ----------

        private sealed class Sig
        {
            public string P; // pattern lower
            public string G; // game
            public string T; // type
            public string S; // severity
        }

        private sealed class Reg
        {
            /// <summary>
            /// Copied from the Sig the pattern was built from, so a hit reports that entry's game,
            /// type and severity.
            /// </summary>
            public string G, T, S;
            /// <summary>
            /// Regex source built from the lowercased signature. TestName matches it anywhere in
            /// the lowercased text, anchored only at the end when set so.
            /// </summary>
            public string Pattern; // regex
            public string Raw; // matched signature
        }

        private sealed class Item
        {
            /// <summary>
            /// Full path as returned by the directory listing. It serves as the de-duplication key,
            /// compared case-insensitively.
            /// </summary>
            public string Path;
            /// <summary>
            /// Distance from the walk root, where roots are depth 0. Walk does not expand an item
            /// whose depth has reached maxDepth.
            /// </summary>
            public int Depth;
            public bool IsDir;
            /// <summary>
            /// Last path component only. TestName checks it before the full path.
            /// </summary>
            public string Name;
        }

        /// <summary>
        /// The check-and-set under StateLock ensures that concurrent /api/scan calls start at most
        /// one worker. State is reset before the thread starts, so a status poll made right away
        /// shows "pending" with an empty list.
        /// </summary>
        private static bool StartScan(string game)
        {
            lock (StateLock)
            {
                if (_scanRunning) return false;
                _scanRunning = true;
                _phaseName = "pending";
                _progress = 0;
                _maxHit = false;
                _game = game;
                _findings.Clear();
                _scanStart = DateTime.Now;
            }

            // Background thread, so a scan still running does not keep the process alive.
            Thread t = new Thread(ScanWorker);
            t.IsBackground = true;
            t.Start();
            return true;
        }

        /// <summary>
        /// Findings are copied under the lock so that serialization cannot race with AddFinding.
        /// "phase" and "phaseName" carry the same value.
        /// </summary>
        private static Dictionary<string, object> StatusResponse()
        {
            List<object> findings;
            lock (StateLock) { findings = new List<object>(_findings); }
            return new Dictionary<string, object> {
                { "progress", _progress }, { "phaseName", _phaseName }, { "phase", _phaseName },
                { "maxHit", _maxHit }, { "findings", findings }
            };
        }

        /// <summary>
        /// Appends one finding under StateLock, up to 500 entries. After that, hits only set
        /// maxHit. kind is stored under "method", and pattern holds the matched signature or a
        /// reason string.
        /// </summary>
        private static void AddFinding(string kind, string name, string path, string sev, string game, string type, string pattern)
        {
            lock (StateLock)
            {
                if (_findings.Count >= 500) { _maxHit = true; return; }
                _findings.Add(new Dictionary<string, object> {
                    { "name", name }, { "path", path }, { "s", sev },
                    { "game", game }, { "type", type }, { "method", kind }, { "pattern", pattern }
                });
            }
        }

        /// <summary>
        /// Phase and progress are set together under the lock, so a status copy never pairs the new
        /// phase with the old percentage.
        /// </summary>
        private static void SetState(string phase, int progress)
        {
            lock (StateLock) { _phaseName = phase; _progress = progress; }
        }

        /// <summary>
        /// Runs the whole scan on its own thread. Progress moves through fixed bands: processes
        /// 3–18, modules 18–30, files 30–72, jars 68–80, directories 80–90, registry 90–97, then
        /// done at 100. Any exception sets phase "error" with progress 0 and keeps the findings
        /// gathered so far.
        /// </summary>
        private static void ScanWorker()
        {
            try
            {
                // Read once without the lock. StartScan sets it before Thread.Start, which makes
                // it visible to the new thread.
                string game = _game;
                // DeserializeObject gives object[] for a JSON array. Anything else becomes an
                // empty array, which still leads to the placeholder signature below.
                object[] dbArr = Json.DeserializeObject(_dbJson) as object[] ?? new object[0];

                List<Sig> sigs = new List<Sig>();
                foreach (object o in dbArr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string g = Convert.ToString(d.ContainsKey("g") ? d["g"] : "");
                    string t = Convert.ToString(d.ContainsKey("t") ? d["t"] : "");
                    // A missing severity defaults to "info", and missing game or type to empty
                    // strings.
                    string s = Convert.ToString(d.ContainsKey("s") ? d["s"] : "info");
                    bool expand = false;
                    if (d.ContainsKey("e"))
                    {
                        // Any nonzero number turns expansion on. A value Convert.ToInt32 cannot
                        // handle counts as off.
                        try { expand = Convert.ToInt32(d["e"]) != 0; }
                        catch { expand = false; }
                    }
                    object[] pats = (d.ContainsKey("p") ? d["p"] : null) as object[];
                    if (pats == null || pats.Length == 0) continue;
                    // With a game selected, an entry is kept only if its g equals that game
                    // exactly, case-sensitively, or equals "Universal".
                    if (!string.IsNullOrEmpty(game) && g != game && g != "Universal") continue;

                    // Only the first pattern of an entry is used as the base for the suffix
                    // variants.
                    string first = Convert.ToString(pats[0]).ToLowerInvariant();
                    foreach (object po in pats)
                    {
                        string pt = Convert.ToString(po).ToLowerInvariant();
                        sigs.Add(new Sig { P = pt, G = g, T = t, S = s });
                    }
                    if (expand)
                    {
                        // Each suffix is appended to the first pattern; for example, "abc" yields
                        // "abc-client", "abc client", "abc_client", "abc hack", "abc loader",
                        // "abc-loader", "abc injector", "abc-injector", "abc.exe" and "abc.dll".
                        string[] variants = { "-client", " client", "_client", " hack", " loader", "-loader", " injector", "-injector", ".exe", ".dll" };
                        foreach (string v in variants)
                            sigs.Add(new Sig { P = (first + v).ToLowerInvariant(), G = g, T = t, S = s });
                    }
                }

                // Dedupe
                HashSet<string> seen = new HashSet<string>();
                // The first signature seen with a given pattern wins, so earlier database entries
                // decide the game, type and severity reported for a shared pattern.
                List<Sig> unique = new List<Sig>();
                foreach (Sig sig in sigs)
                {
                    if (seen.Add(sig.P)) unique.Add(sig);
                }
                // When nothing survives filtering, one placeholder signature is added, so the list
                // is never empty.
                if (unique.Count == 0) unique.Add(new Sig { P = "__null_marker__", G = "Universal", T = "info", S = "info" });

                List<Reg> regexes = new List<Reg>();
                foreach (Sig sig in unique)
                {
                    // Regex.Escape turns a space into "\ " and leaves "-" untouched. Spaces then
                    // become "\s+" and hyphens optional. For example, "aim assist" becomes
                    // "aim\s+assist", and "x-ray" becomes "x-?ray", which also matches "xray".
                    string p = Regex.Escape(sig.P).Replace("\\ ", "\\s+").Replace("-", "-?");
                    // Signatures ending in one of these extensions are anchored at the end of the
                    // text. So "abc.exe" matches "c:\x\abc.exe" but not "abc.exe.bak".
                    if (Regex.IsMatch(sig.P, @"\.(exe|dll|jar|zip|bat|cmd|lua|cfg|dat|mod|py)$"))
                        p += "$";
                    regexes.Add(new Reg { G = sig.G, T = sig.T, S = sig.S, Pattern = p, Raw = sig.P });
                }
                // Published under the lock, so TestName picks up the whole new list at once.
                lock (StateLock) { _regexes = regexes; }

                // Jarayonlar
                SetState("processes", 3);
                // One snapshot serves both the process phase and the module phase. Math.Max keeps
                // the progress division away from zero.
                Process[] procs = Process.GetProcesses();
                int total = Math.Max(1, procs.Length);
                for (int i = 0; i < procs.Length; i++)
                {
                    Process pr = procs[i];
                    // Progress within the band; for example, with 200 processes, i = 99 gives 3 +
                    // (100 / 200 × 15) = 10.
                    SetState("processes", 3 + (int)(((double)(i + 1) / total) * 15));
                    string path = null;
                    // Reading MainModule can throw for protected processes. The path then stays
                    // null and the name is still tested.
                    try { path = pr.MainModule != null ? pr.MainModule.FileName : null; }
                    catch { }
                    string name;
                    try { name = pr.ProcessName; }
                    catch { continue; } // skanerlash paytida jarayon tugagan
                    // Only the process name is tested here, not its path.
                    Reg hit = TestName(name);
                    if (hit != null) AddFinding("Jarayon", name, path, hit.S, hit.G, hit.T, hit.Raw);
                }

                // DLL modullar
                SetState("modules", 18);
                for (int i = 0; i < procs.Length; i++)
                {
                    Process pr = procs[i];
                    SetState("modules", 18 + (int)(((double)(i + 1) / total) * 12));
                    try
                    {
                        // Enumerating modules throws for processes this account cannot open. The
                        // catch then skips that whole process.
                        foreach (ProcessModule m in pr.Modules)
                        {
                            Reg hit = TestName(m.ModuleName);
                            if (hit != null) AddFinding("DLL modul", m.ModuleName, m.FileName, hit.S, hit.G, hit.T, hit.Raw);
                        }
                    }
                    catch { }
                }

                // Fayllar
                SetState("files", 30);
                string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // Entries are lowercase with a leading dot, because Walk compares them against the
                // lowercased extension.
                string[] exts = { ".exe", ".dll", ".jar", ".zip", ".bat", ".cmd", ".lua", ".cfg", ".dat", ".mod", ".py" };
                string[] skipDirs = { "node_modules", "temp", "wv2user", "packages", "pip", "npm-cache", "cache", "caches", "logs",
                                      "windows", "programdata", "microsoft", "system volume information", "$recycle.bin",
                                      "crashreports", "google", "mozillafirefox", "msedge", "jitcache" };
                // Directory names are skipped case-insensitively at any depth. A skipped directory
                // is neither reported nor descended into.
                HashSet<string> skipSet = new HashSet<string>(skipDirs, StringComparer.OrdinalIgnoreCase);

                List<Item> allItems = new List<Item>();
                // Desktop, Downloads and Documents are walked four levels deep. The other roots
                // get three levels.
                Walk(new[] { Path.Combine(user, "Desktop"), Path.Combine(user, "Downloads"), Path.Combine(user, "Documents") }, 4, exts, skipSet, allItems);
                Walk(new[] { appData }, 3, exts, skipSet, allItems);
                Walk(new[] { localApp, "C:\\Program Files", "C:\\Program Files (x86)" }, 3, exts, skipSet, allItems);
                string dotMc = Path.Combine(user, ".minecraft");
                // This root is walked only if it exists. It is walked again more deeply for jars
                // further down.
                if (Directory.Exists(dotMc)) Walk(new[] { dotMc }, 3, exts, skipSet, allItems);

                // Directories and files go into separate lists, so their phases can run on their
                // own.
                List<Item> items = new List<Item>();
                List<Item> dirs = new List<Item>();
                HashSet<string> seenFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> seenDir = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Item it in allItems)
                {
                    if (it.IsDir)
                    {
                        // The walks can return the same path more than once, for example when one
                        // root lies inside another. Only the first occurrence is kept, compared
                        // case-insensitively.
                        if (seenDir.Add(it.Path)) dirs.Add(it);
                    }
                    else
                    {
                        if (seenFile.Add(it.Path)) items.Add(it);
                    }
                }

                int ftotal = Math.Max(1, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    // Progress is updated every 60 files; for example, with 600 files, i = 300
                    // gives 30 + (301 / 600 × 42) = 51.
                    if (i % 60 == 0) SetState("files", 30 + (int)(((double)(i + 1) / ftotal) * 42));
                    // The name is tried first, then the full path, so a matching parent folder
                    // name also flags the file.
                    Reg hit = TestName(it.Name) ?? TestName(it.Path);
                    if (hit != null) AddFinding("Fayl", it.Name, it.Path, hit.S, hit.G, hit.T, hit.Raw);
                }

                // JARs
                SetState("files", 68);
                HashSet<string> jarSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<Item> jarList = new List<Item>();
                foreach (Item it in items)
                {
                    // Jars come from files already found, de-duplicated case-insensitively by
                    // path.
                    if (string.Equals(Path.GetExtension(it.Path), ".jar", StringComparison.OrdinalIgnoreCase))
                    {
                        if (jarSeen.Add(it.Path)) jarList.Add(it);
                    }
                }
                // Minecraft papka ichidagi JAR'lar 6 daraja chuqurlikkacha qidiriladi (Fabric/Forge mods)
                if (Directory.Exists(dotMc))
                {
                    List<Item> mcJars = new List<Item>();
                    // This deeper walk lists only .jar files, up to six levels. Paths already
                    // collected are not added twice.
                    Walk(new[] { dotMc }, 6, new[] { ".jar" }, skipSet, mcJars);
                    foreach (Item it in mcJars)
                    {
                        if (!it.IsDir && jarSeen.Add(it.Path))
                            jarList.Add(it);
                    }
                }
                // Content analysis happens inside ScanJars, which also updates progress within the
                // 68–80 band.
                ScanJars(jarList);

                SetState("jars", 80);

                // Papkalar
                int dtotal = Math.Max(1, dirs.Count);
                for (int i = 0; i < dirs.Count; i++)
                {
                    Item it = dirs[i];
                    // Directory progress is updated every 80 entries within the 80–90 band.
                    if (i % 80 == 0) SetState("directories", 80 + (int)(((double)(i + 1) / dtotal) * 10));
                    // The name is tried before the full path, as for files.
                    Reg hit = TestName(it.Name) ?? TestName(it.Path);
                    if (hit != null) AddFinding("Papka", it.Name, it.Path, hit.S, hit.G, hit.T, hit.Raw);
                }

                SetState("directories", 90);

                // Registry
                SetState("registry", 90);
                // Covers both autorun registry values and startup folders. Hits from either are
                // recorded under the same kind.
                ScanRegistry();

                SetState("registry", 97);
                // The registry end point and "done" are set back to back.
                SetState("done", 100);
            }
            catch (Exception e)
            {
                Program.Log("Scan error: " + e.Message);
                SetState("error", 0);
            }
            finally
            {
                // Cleared in finally, so a new scan can start even after an error.
                lock (StateLock) { _scanRunning = false; }
            }
        }

        /// <summary>
        /// Lowercases the text, since patterns are built from lowercase signatures. It returns the
        /// first Reg in list order whose pattern matches anywhere in the text, or null for empty
        /// input. The cost grows with the number of patterns times the number of names tested.
        /// </summary>
        private static Reg TestName(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string t = text.ToLowerInvariant();
            List<Reg> regexes;
            lock (StateLock) { regexes = _regexes; }
            foreach (Reg r in regexes)
            {
                if (Regex.IsMatch(t, r.Pattern)) return r;
            }
            return null;
        }

        /// <summary>
        /// Checks the Run and RunOnce keys in both the current-user and local-machine hives, then
        /// the per-user and all-users Startup folders.
        /// </summary>
        private static void ScanRegistry()
        {
            string[] runKeys = { @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce" };
            foreach (string k in runKeys)
            {
                ScanRegKey(Registry.CurrentUser, k);
                ScanRegKey(Registry.LocalMachine, k);
            }
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            ScanStartupDir(Path.Combine(appData, @"Microsoft\Windows\Start Menu\Programs\Startup"));
            ScanStartupDir(Path.Combine(progData, @"Microsoft\Windows\Start Menu\Programs\Startup"));
        }

        private static void ScanRegKey(RegistryKey baseKey, string sub)
        {
            try
            {
                // OpenSubKey opens the key read-only. A missing key gives null and the method
                // returns early.
                using (RegistryKey key = baseKey.OpenSubKey(sub))
                {
                    if (key == null) return;
                    foreach (string val in key.GetValueNames())
                    {
                        try
                        {
                            // Tests "name = value", so a match in either the value name or its
                            // command line is reported.
                            string line = val + " = " + Convert.ToString(key.GetValue(val));
                            Reg hit = TestName(line);
                            // The reported path joins the hive name, the subkey and the value
                            // name.
                            if (hit != null) AddFinding("Registry", val, baseKey.Name + "\\" + sub + "\\" + val, hit.S, hit.G, hit.T, hit.Raw);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void ScanStartupDir(string dir)
        {
            // A missing folder ends early. A listing failure is swallowed, leaving no findings
            // from that folder.
            if (!Directory.Exists(dir)) return;
            try
            {
                // Only files directly inside the folder are listed, with no recursion, and only
                // their names are tested.
                foreach (string f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f);
                    Reg hit = TestName(name);
                    if (hit != null) AddFinding("Registry", name, f, hit.S, hit.G, hit.T, hit.Raw);
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks breadth-first from the existing roots, adding every non-skipped directory and
        /// every file with a listed extension below them. The roots themselves are not added. An
        /// item at depth d is expanded only while d &lt; maxDepth; for example, with maxDepth 3
        /// entries at depth 3 are added but not listed. Unreadable directories are skipped
        /// silently.
        /// </summary>
        private static void Walk(string[] roots, int maxDepth, string[] exts, HashSet<string> skipSet, List<Item> result)
        {
            Queue<Item> q = new Queue<Item>();
            foreach (string r in roots)
            {
                if (Directory.Exists(r))
                    q.Enqueue(new Item { Path = r, Depth = 0, IsDir = true, Name = Path.GetFileName(r) });
            }

            while (q.Count > 0)
            {
                Item cur = q.Dequeue();
                if (cur.Depth >= maxDepth) continue;
                string[] names;
                try { names = Directory.GetFileSystemEntries(cur.Path); }
                catch { continue; }
                foreach (string p in names)
                {
                    string name = Path.GetFileName(p);
                    bool isDir;
                    // An entry that vanishes or cannot be checked is skipped rather than stopping
                    // the walk.
                    try { isDir = Directory.Exists(p); }
                    catch { continue; }

                    if (isDir)
                    {
                        // Skipped directories are dropped before they are added, so their contents
                        // are never listed.
                        if (skipSet.Contains(name)) continue;
                        result.Add(new Item { Path = p, Depth = cur.Depth + 1, IsDir = true, Name = name });
                        q.Enqueue(new Item { Path = p, Depth = cur.Depth + 1, IsDir = true, Name = name });
                    }
                    else
                    {
                        string ext = Path.GetExtension(p).ToLowerInvariant();
                        // An exact match against the list. Files with no extension are never
                        // added.
                        if (Array.IndexOf(exts, ext) >= 0)
                            result.Add(new Item { Path = p, Depth = cur.Depth + 1, IsDir = false, Name = name });
                    }
                }
            }
        }

        /// <summary>
        /// Lowercase substrings searched for in entry names and in entry text. Any one of them
        /// flags the jar at once.
        /// </summary>
        private static readonly string[] JarMarkers = { "doomsday", "doomsdayclient", "patlozer", "zamion101" };
        /// <summary>
        /// Exact root-level entry names. Their presence goes into the structural reason text.
        /// </summary>
        private static readonly string[] DoomsdayFiles = { "mod_d.class", "addon3.json", "addon4.json", "l.png" };

        /// <summary>
        /// Each term counts once per entry, however often it occurs. Spaced and unspaced spellings
        /// count separately.
        /// </summary>
        private static readonly string[] HackTerms = { "killaura", "kill aura", "aimassist", "aim assist", "scaffold",
            "triggerbot", "trigger bot", "autoclicker", "auto clicker", "crystalaura", "chestesp", "noclip", "no clip",
            "freecam", "free cam", "bhop", "bunny hop", "tracers", "xray", "x-ray", "nofall", "no fall", "autototem", "speedmine" };

        /// <summary>
        /// Opens each jar as a zip with shared read and write access, so files in use can still be
        /// read. It then reads entry names and bounded entry text, and flags a jar either by marker
        /// or structure as critical, or by a heuristic score of 6 or more as high. A jar that is
        /// not a valid zip, or cannot be opened, is skipped silently.
        /// </summary>
        private static void ScanJars(List<Item> jars)
        {
            int total = Math.Max(1, jars.Count);
            for (int i = 0; i < jars.Count; i++)
            {
                Item jar = jars[i];
                // Progress is updated every 12 jars; for example, with 24 jars, i = 12 gives 68 +
                // (13 / 24 × 12) = 74.
                if (i % 12 == 0) SetState("jars", 68 + (int)(((double)(i + 1) / total) * 12));
                try
                {
                    bool hitMarker = false;
                    int mixinClasses = 0;
                    int ghostTerms = 0;
                    int hackTermsMax = 0;
                    long bytesRead = 0;
                    List<string> allNames = new List<string>();

                    // Entries are read while the archive is open. The later checks use only the
                    // collected names.
                    using (var fs = new FileStream(jar.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, true))
                    {
                        foreach (ZipArchiveEntry e in zip.Entries)
                        {
                            string fn = (e.FullName ?? "").ToLowerInvariant();
                            allNames.Add(fn);
                            // A marker in an entry name stops reading this jar. The names checked
                            // after the loop are then only those seen so far, which does not
                            // matter because a marker alone already flags the jar.
                            if (ContainsMarker(fn)) { hitMarker = true; break; }
                            if (fn.IndexOf("mixin", StringComparison.Ordinal) >= 0 || fn.IndexOf("spongepowered", StringComparison.Ordinal) >= 0)
                                mixinClasses++;
                            // Only entries from 1 byte to 3 MB uncompressed are read, while fewer
                            // than 30 MB have been read. The budget is checked before reading, so
                            // the total can overshoot; for example, 29 MB read plus a 3 MB entry
                            // gives 32 MB, and then reading stops.
                            if (e.Length > 0 && e.Length <= 3 * 1024 * 1024 && bytesRead < 30 * 1024 * 1024)
                            {
                                string text = ReadZipEntry(e);
                                bytesRead += e.Length;
                                if (ContainsMarker(text)) { hitMarker = true; break; }
                                // Adds 2 for each entry that contains any of these phrases, so
                                // several such entries add up.
                                if (text.IndexOf("screenshare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    text.IndexOf("ghost client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    text.IndexOf("ghostclient", StringComparison.OrdinalIgnoreCase) >= 0)
                                    ghostTerms += 2;
                                // Keeps the highest count found in any single entry, not the sum
                                // across entries.
                                int ht = CountHackTerms(text);
                                if (ht > hackTermsMax) hackTermsMax = ht;
                            }
                        }
                    }

                    HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    List<string> rootFiles = new List<string>();
                    bool hasDoomFiles = false;
                    bool hasHookNet = false;
                    int hookNetCount = 0;
                    bool hasAddon3 = false, hasAddon4 = false, hasL = false, hasPackMcmeta = false, hasMcmodInfo = false;
                    bool hasFabricMod = false, hasModsToml = false;

                    // Second pass over the names. Flag matches are exact, so the named files count
                    // only at the archive root.
                    foreach (string fn in allNames)
                    {
                        if (fn == "mod_d.class") hasDoomFiles = true;
                        if (fn == "addon3.json") hasAddon3 = true;
                        if (fn == "addon4.json") hasAddon4 = true;
                        if (fn == "l.png") hasL = true;
                        if (fn == "pack.mcmeta") hasPackMcmeta = true;
                        if (fn == "mcmod.info") hasMcmodInfo = true;
                        if (fn == "fabric.mod.json") hasFabricMod = true;
                        if (fn == "mods.toml") hasModsToml = true;

                        // Counts entries under net/java/ whose file name is one or two lowercase
                        // letters or digits plus ".class", such as "a.class" or "x1.class".
                        if (fn.StartsWith("net/java/"))
                        {
                            hasHookNet = true;
                            string baseName = fn.Substring(fn.LastIndexOf('/') + 1);
                            if (Regex.IsMatch(baseName, @"^[a-z0-9]{1,2}\.class$")) hookNetCount++;
                        }

                        // The root is the first path segment, or the whole name for root-level
                        // files. Any segment of eight or more lowercase letters or digits counts,
                        // dictionary words included. Names with a dot never match.
                        int slash = fn.IndexOf('/');
                        string root = slash >= 0 ? fn.Substring(0, slash) : fn;
                        if (Regex.IsMatch(root, @"^[a-z0-9]{8,}$")) roots.Add(root);
                    }

                    foreach (string f in DoomsdayFiles)
                    {
                        if (allNames.Contains(f)) rootFiles.Add(f);
                    }
                    // The texts added here appear only in the reason string of a structural
                    // finding.
                    if (hasHookNet && hookNetCount >= 3) rootFiles.Add("net/java/*.class (obfuskatsiya)");
                    if (roots.Count > 0) rootFiles.Add("random root: " + string.Join(", ", roots));
                    if (hasModsToml && hasFabricMod) rootFiles.Add("mods.toml + fabric.mod.json (ikki loader)");

                    // True in any of three cases: mod_d.class together with any of addon3.json,
                    // addon4.json, l.png, a net/java/ entry, a long root or mods.toml; all three
                    // of addon3.json, addon4.json and l.png; or at least three short net/java/
                    // class names together with mod_d.class or either addon file. C# binds &&
                    // tighter than ||.
                    bool structDoomsday = hasDoomFiles && (hasAddon3 || hasAddon4 || hasL || hasHookNet || roots.Count > 0 || hasModsToml) ||
                                          (hasAddon3 && hasAddon4 && hasL) ||
                                          (hasHookNet && hookNetCount >= 3 && (hasDoomFiles || hasAddon3 || hasAddon4));

                    if (hitMarker || structDoomsday)
                    {
                        // When both apply, the structural reason takes precedence over the marker
                        // reason.
                        string reason = structDoomsday
                            ? "struktura: " + (rootFiles.Count > 0 ? string.Join(", ", rootFiles) : "mod_d/addon")
                            : "doomsday";
                        AddFinding("JAR ichi", "DoomsDay client", jar.Path, "critical", "Minecraft", "Hack Client (Ghost)", reason);
                        // continue skips the heuristic score, so one jar is never reported twice.
                        continue;
                    }

                    // Heuristic score; for example, mixin entries (2) plus one entry holding three
                    // hack terms (4) gives 6, which is reported. Short class names anywhere (2),
                    // mod_d.class (5), the addon files and the other signals add up the same way.
                    int heur = 0;
                    if (mixinClasses > 0) heur += 2;
                    if (ghostTerms > 0) heur += ghostTerms;
                    if (hackTermsMax >= 1 && hackTermsMax <= 2) heur += 2;
                    else if (hackTermsMax >= 3) heur += 4;
                    int obf = 0;
                    foreach (string fn in allNames)
                        if (Regex.IsMatch(fn, @"(?:^|/)[a-z0-9]{1,2}\.class$")) obf++;
                    if (obf >= 5) heur += 2;
                    if (hasDoomFiles) heur += 5;
                    if (hasAddon3) heur += 2;
                    if (hasAddon4) heur += 2;
                    if (hasL) heur += 1;
                    if (hasMcmodInfo && hasPackMcmeta) heur += 1;
                    if (roots.Count > 0) heur += 2;
                    if (hasModsToml && hasFabricMod) heur += 2;
                    if (hasHookNet && hookNetCount >= 3) heur += 2;

                    if (heur >= 6)
                        AddFinding("JAR tahlil", "Yashirilgan hack client (DoomsDay?)", jar.Path, "high", "Minecraft", "Hack Client (Ghost)", "heur:" + heur);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns how many distinct terms occur in the text, matched case-insensitively; for
        /// example, "KillAura with x-ray" gives 2. Empty text gives 0.
        /// </summary>
        private static int CountHackTerms(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            foreach (string t in HackTerms)
            {
                if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) n++;
            }
            return n;
        }

        private static bool ContainsMarker(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Lowercasing first lets the ordinal search match the lowercase markers whatever case
            // the text uses.
            text = text.ToLowerInvariant();
            foreach (string m in JarMarkers)
            {
                if (text.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes the whole entry as UTF-8 even when it is binary. ASCII strings inside class
        /// files survive the decoding and can still be matched. A read failure returns an empty
        /// string.
        /// </summary>
        private static string ReadZipEntry(ZipArchiveEntry e)
        {
            try
            {
                using (Stream s = e.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Summarizes the database: counts per game and per severity, plus one row per entry named
        /// by its first pattern, or empty when it has none. Total is the stored dbCount rather than
        /// the list length. A parse failure returns the aggregates built so far.
        /// </summary>
        private static Dictionary<string, object> CheatsResponse()
        {
            Dictionary<string, int> byGame = new Dictionary<string, int>();
            Dictionary<string, int> bySev = new Dictionary<string, int>();
            List<object> list = new List<object>();
            try
            {
                object[] arr = Json.DeserializeObject(_dbJson) as object[] ?? new object[0];
                foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string g = Convert.ToString(d.ContainsKey("g") ? d["g"] : "");
                    string s = Convert.ToString(d.ContainsKey("s") ? d["s"] : "info");
                    string name = "";
                    object[] pats = (d.ContainsKey("p") ? d["p"] : null) as object[];
                    if (pats != null && pats.Length > 0) name = Convert.ToString(pats[0]);
                    // Entries without a game are counted under the empty-string key.
                    byGame[g] = byGame.ContainsKey(g) ? byGame[g] + 1 : 1;
                    bySev[s] = bySev.ContainsKey(s) ? bySev[s] + 1 : 1;
                    list.Add(new Dictionary<string, object> {
                        { "name", name }, { "g", g }, { "t", d.ContainsKey("t") ? Convert.ToString(d["t"]) : "" }, { "s", s }
                    });
                }
            }
            catch { }
            return new Dictionary<string, object> {
                { "total", dbCount }, { "byGame", byGame }, { "bySeverity", bySev }, { "list", list }
            };
        }

        /// <summary>
        /// Overrides the count that /api/cheats and /api/system report, independent of the JSON
        /// held in _dbJson.
        /// </summary>
        public static void SetDbCount(int n) { dbCount = n; }
        private static int dbCount;

        /// <summary>
        /// Runs a WQL query built by joining the class, property and optional clause. It returns
        /// the first object's property as a string, or null when there is no result, the value is
        /// null, or the query fails.
        /// </summary>
        private static string CimFirst(string className, string prop, string where)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT " + prop + " FROM " + className + (string.IsNullOrEmpty(where) ? "" : " " + where)))
                using (ManagementObjectCollection c = s.Get())
                {
                    foreach (ManagementObject o in c)
                    {
                        object v = o[prop];
                        return v == null ? null : Convert.ToString(v);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds the system report. Each WMI or process section runs in its own try, so a failing
        /// section leaves only its own fields null, zero or empty while the rest are still filled.
        /// </summary>
        private static Dictionary<string, object> SysInfo()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            try
            {
                string cpuName = null, cores = null, threads = null, load = null;
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, LoadPercentage FROM Win32_Processor"))
                    using (ManagementObjectCollection c = s.Get())
                    {
                        foreach (ManagementObject cpu in c)
                        {
                            // Only the first processor object is read. On multi-socket machines
                            // the other sockets are not reported.
                            cpuName = Convert.ToString(cpu["Name"]);
                            cores = Convert.ToString(cpu["NumberOfCores"]);
                            threads = Convert.ToString(cpu["NumberOfLogicalProcessors"]);
                            load = Convert.ToString(cpu["LoadPercentage"]);
                            break;
                        }
                    }
                }
                catch { }

                string os = null, ver = null, boot = null;
                double memTotal = 0, memFree = 0;
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                        "SELECT Caption, Version, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                    using (ManagementObjectCollection c = s.Get())
                    {
                        foreach (ManagementObject x in c)
                        {
                            os = Convert.ToString(x["Caption"]);
                            ver = Convert.ToString(x["Version"]);
                            if (x["LastBootUpTime"] != null) boot = Convert.ToString(x["LastBootUpTime"]);
                            // Win32_OperatingSystem reports these memory sizes in kilobytes. A
                            // failed parse leaves 0, which makes the percentage below 0.
                            double.TryParse(Convert.ToString(x["TotalVisibleMemorySize"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out memTotal);
                            double.TryParse(Convert.ToString(x["FreePhysicalMemory"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out memFree);
                            break;
                        }
                    }
                }
                catch { }

                // Kilobytes to gigabytes; for example, 16777216 KB gives 16.
                double ramTotalGb = memTotal / 1024d / 1024d;
                double ramFreeGb = memFree / 1024d / 1024d;
                double ramUsed = Math.Max(0, Math.Round(ramTotalGb - ramFreeGb, 1));
                // Based on the rounded used value; for example, 16 GB total with 6.25 free gives
                // used 9.8 and 61 percent.
                int ramPercent = ramTotalGb > 0 ? (int)((ramUsed / ramTotalGb) * 100) : 0;

                List<object> gpu = new List<object>();
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"SELECT Name FROM Win32_VideoController"))
                    using (ManagementObjectCollection c = s.Get())
                    {
                        foreach (ManagementObject g in c)
                        {
                            string nm = Convert.ToString(g["Name"]);
                            if (!string.IsNullOrEmpty(nm)) gpu.Add(nm);
                        }
                    }
                }
                catch { }

                List<object> disks = new List<object>();
                try
                {
                    // DriveType=3 selects local fixed disks. Sizes are in bytes and divided by
                    // 2^30; for example, 500 GB with 125 free gives 75 percent used.
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT DeviceID, FreeSpace, Size FROM Win32_LogicalDisk WHERE DriveType=3"))
                    using (ManagementObjectCollection c = s.Get())
                    {
                        foreach (ManagementObject d in c)
                        {
                            double free = 0, size = 0;
                            double.TryParse(Convert.ToString(d["FreeSpace"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out free);
                            double.TryParse(Convert.ToString(d["Size"]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out size);
                            disks.Add(new Dictionary<string, object> {
                                { "name", Convert.ToString(d["DeviceID"]) },
                                { "free", Math.Round(free / 1073741824d, 1) },
                                { "size", Math.Round(size / 1073741824d, 1) },
                                { "percent", size > 0 ? (int)(100 - (free / size) * 100) : 0 }
                            });
                        }
                    }
                }
                catch { }

                List<object> procs = new List<object>();
                try
                {
                    Process[] all = Process.GetProcesses();
                    // Sorted by working set, largest first. The report then takes at most the
                    // first 30 processes.
                    Array.Sort(all, delegate (Process a, Process b) { return b.WorkingSet64.CompareTo(a.WorkingSet64); });
                    for (int i = 0; i < Math.Min(30, all.Length); i++)
                    {
                        Process pr = all[i];
                        string path = null;
                        try { path = pr.MainModule != null ? pr.MainModule.FileName : null; }
                        catch { }
                        procs.Add(new Dictionary<string, object> {
                            { "name", pr.ProcessName }, { "id", pr.Id },
                            { "ram", (int)(pr.WorkingSet64 / 1048576d) },
                            { "cpu", Math.Round(pr.TotalProcessorTime.TotalSeconds, 1) },
                            { "path", path }
                        });
                    }
                }
                catch { }

                List<object> apps = new List<object>();
                try
                {
                    // Covers the native uninstall key, the 32-bit view under Wow6432Node, and the
                    // per-user key under HKCU. The same app can appear more than once.
                    string[] keys = {
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall"
                    };
                    // Anchored at the start and case-insensitive; for example, "Microsoft Edge" is
                    // skipped, while "Notepad++" is kept.
                    Regex skip = new Regex("^(Microsoft|Windows|Update|Security|KB[0-9]|.NET|Visual C\\+\\+.*Redistributable|DirectX)", RegexOptions.IgnoreCase);
                    ScanApps(Registry.LocalMachine, keys[0], skip, apps);
                    ScanApps(Registry.LocalMachine, keys[1], skip, apps);
                    ScanApps(Registry.CurrentUser, keys[2], skip, apps);
                }
                catch { }

                long uptimeSec = 0;
                // LastBootUpTime is a CIM datetime string. ManagementDateTimeConverter turns it
                // into a DateTime, and uptime is measured against local now.
                try { if (!string.IsNullOrEmpty(boot)) { DateTime bootTime = ManagementDateTimeConverter.ToDateTime(boot); uptimeSec = (long)DateTime.Now.Subtract(bootTime).TotalSeconds; } }
                catch { }

                bool isAdmin;
                // True only when the current token is in the Administrators role. Under UAC a
                // non-elevated process reports false.
                try { WindowsIdentity id = WindowsIdentity.GetCurrent(); isAdmin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { isAdmin = false; }

                int cpuLoad = 0;
                // A null or empty LoadPercentage fails to parse and leaves 0.
                int.TryParse(load, out cpuLoad);

                r["cpu"] = new Dictionary<string, object> { { "name", cpuName }, { "cores", cores }, { "threads", threads } };
                r["cpuLoad"] = cpuLoad;
                r["ram"] = new Dictionary<string, object> { { "used", ramUsed }, { "total", Math.Round(ramTotalGb, 1) }, { "percent", ramPercent } };
                r["gpu"] = gpu;
                r["disks"] = disks;
                r["processes"] = procs;
                r["apps"] = apps;
                // Same count as /api/cheats total, taken from Start or SetDbCount.
                r["signatureCount"] = dbCount;
                r["user"] = Environment.UserName;
                r["hostname"] = Environment.MachineName;
                r["os"] = os;
                r["version"] = ver;
                r["uptime"] = uptimeSec;
                r["isAdmin"] = isAdmin;
            }
            catch (Exception e)
            {
                Program.Log("SysInfo error: " + e.Message);
            }
            return r;
        }

        /// <summary>
        /// Lists the subkeys under one uninstall key. Entries without a non-blank DisplayName, or
        /// matching the skip pattern, are left out. An unreadable subkey is skipped, and a missing
        /// key adds nothing.
        /// </summary>
        private static void ScanApps(RegistryKey baseKey, string sub, Regex skip, List<object> apps)
        {
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(sub))
                {
                    if (key == null) return;
                    foreach (string name in key.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey appKey = key.OpenSubKey(name))
                            {
                                if (appKey == null) continue;
                                object display = appKey.GetValue("DisplayName");
                                object version = appKey.GetValue("DisplayVersion");
                                string dname = display == null ? null : Convert.ToString(display);
                                if (string.IsNullOrWhiteSpace(dname)) continue;
                                if (skip.IsMatch(dname)) continue;
                                // A missing DisplayVersion is reported as null rather than an
                                // empty string.
                                apps.Add(new Dictionary<string, object> { { "name", dname }, { "version", version == null ? null : Convert.ToString(version) } });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
