/*
 * RROnlineAccess checks the published version and server status, runs browser sign-in and
 * sign-out, and keeps the sign-in token in an encrypted file. RROnlineClient keeps a queue of
 * OnlineRequest messages and sends them one at a time from Update. When idle it polls with profile
 * requests and passes each reply that carries an account to game.ReceiveOnline. Outside the local
 * test mode, client.Open creates the access component once; the access component then loads the
 * token and runs the check. Both classes share client.secret, and the busy flag keeps the access
 * routines from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenneVik.RogueRacing
{
    public class RROnlineAccess : MonoBehaviour
    {
        public const string Site = "https://www.zennevik.com";
        public const string Endpoint = Site + "/api/racing/online";
        public const string Disclaimer = "PRE-ALPHA TESTING · Online may not always be available. Test progress may be reset.";
        public RROnlineClient client;
        public bool busy, available;
        public string message = "", version = "";
        /// <summary>
        /// Incremented at each login start and at logout; a login poll loop keeps running only
        /// while its captured value still matches.
        /// </summary>
        int generation;

        /// <summary>
        /// True only when the fetched published version equals this build's version and the
        /// release-update flag also allows online play.
        /// </summary>
        public bool Current => version == Application.version && RRReleaseUpdates.OnlineCurrent;
        public void Open() { client.secret = ReadToken(); Check(); }
        public void Check() { if (!busy) StartCoroutine(CheckRoutine()); }
        IEnumerator CheckRoutine()
        {
            // Resets the version and availability first, so any failure below leaves them empty
            // and false.
            busy = true; message = "Checking the published version and test server…"; version = ""; available = false;
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(Site + "/updates/rogueracing/stable.json?check=" + DateTime.UtcNow.Ticks))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();
                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    try { version = RRReleaseUpdates.Verify(request.downloadHandler.text); RRReleaseUpdates.Latest = version; } catch { }
            }
            if (version == "") { message = "Could not verify the latest version. Offline racing is still available."; busy = false; yield break; }
            if (!Current) { message = "Online requires published version " + version + ". This build is " + Application.version + "."; busy = false; yield break; }
            Dictionary<string, object> status = null; yield return Api("racing/status", null, r => status = r);
            available = Json.Bool(status, "available");
            message = Json.Str(status, "message", "The test server is unavailable.");
            busy = false;
            // The profile request is sent only when the server reports itself available and a
            // token exists.
            if (available && client.secret != "") client.SendProfile();
        }
        /// <summary>
        /// Uses GET when data is null and otherwise POSTs it as JSON. Any unparseable response
        /// becomes a dictionary with a single error key, so callers check ContainsKey("error").
        /// </summary>
        public IEnumerator Api(string path, Dictionary<string, object> data, Action<Dictionary<string, object>> done)
        {
            using (var request = new UnityWebRequest(Site + "/api/" + path, data == null ? "GET" : "POST"))
            {
                if (data != null) request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Stringify(data)));
                request.downloadHandler = new DownloadHandlerBuffer(); request.timeout = 12;
                request.SetRequestHeader("Content-Type", "application/json"); request.SetRequestHeader("Origin", Site);
                if (client.secret != "") request.SetRequestHeader("Authorization", "Bearer " + client.secret);
                yield return request.SendWebRequest();
                Dictionary<string, object> result;
                try { result = Json.Obj(Json.Parse(request.downloadHandler.text)); } catch { result = new Dictionary<string, object> { { "error", "Could not reach ZenneVik. Please try again." } }; }
                done(result);
            }
        }
        public void Login() { if (!busy) StartCoroutine(LoginRoutine()); }
        IEnumerator LoginRoutine()
        {
            busy = true; var run = ++generation;
            // The verifier stays local: the start request sends only its hash, and the verifier
            // itself goes out only with poll requests.
            string verifier = RROnlineServer.Secret();
            Dictionary<string, object> start = null;
            yield return Api("fantasy/game/start", new Dictionary<string, object> { { "challenge", RROnlineServer.Hash(verifier) } }, r => start = r);
            if (start.ContainsKey("error")) { message = Json.Str(start, "error"); busy = false; yield break; }
            Application.OpenURL(Site + "/racing-account/#" + Json.Str(start, "id"));
            message = "Finish sign-in in your browser, link this game, then return here.";
            // At most 120 polls 3 seconds apart, about six minutes. The loop stops early if the
            // client is closed or a newer generation starts.
            for (int i = 0; i < 120 && client.active && run == generation; i++)
            {
                yield return new WaitForSecondsRealtime(3);
                Dictionary<string, object> result = null;
                yield return Api("fantasy/game/poll", new Dictionary<string, object> { { "id", Json.Str(start, "id") }, { "verifier", verifier } }, r => result = r);
                // The token is stored and persisted, and a profile request is sent only if the
                // earlier check found the server available and the build current.
                if (result.ContainsKey("token")) { client.secret = Json.Str(result, "token"); SaveToken(); message = "Signed in. Online is open to registered players while the server is running."; busy = false; if (available && Current) client.SendProfile(); yield break; }
                if (result.ContainsKey("error")) { message = Json.Str(result, "error"); busy = false; yield break; }
            }
            // Reached when the polls run out or the loop is cut short by a closed client or a
            // newer generation.
            busy = false; message = "Sign-in cancelled or expired. Try again when ready.";
        }
        public void Logout() { if (!busy) StartCoroutine(LogoutRoutine()); }
        /// <summary>
        /// Local sign-in state is cleared whatever the server replies. SaveToken then writes an
        /// empty secret, so a later ReadToken returns an empty string.
        /// </summary>
        IEnumerator LogoutRoutine() { busy = true; yield return Api("fantasy/game/logout", new Dictionary<string, object>(), _ => { }); client.secret = ""; client.view = null; client.connected = false; SaveToken(); generation++; message = "Signed out."; busy = false; }
        string TokenPath => Store.PathFor("racing-login.bin");
        /// <summary>
        /// The file holds a random 16-byte IV followed by the AES ciphertext. The key is the
        /// SHA-256 of the device identifier plus a fixed suffix, so the file only decrypts on a
        /// device with the same identifier. If saving fails, the token lasts only for this session.
        /// </summary>
        void SaveToken() { try { using (var aes = Aes.Create()) { aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier + ":ZenneVikRacing")); aes.GenerateIV(); byte[] bytes = Encoding.UTF8.GetBytes(client.secret); byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length); File.WriteAllBytes(TokenPath, aes.IV.Concat(cipher).ToArray()); } } catch { message = "Signed in for this session. Could not remember sign-in."; } }
        /// <summary>
        /// Splits off the 16-byte IV written by SaveToken. Any error, such as a missing file or a
        /// different device key, yields an empty token.
        /// </summary>
        string ReadToken() { try { byte[] data = File.ReadAllBytes(TokenPath); using (var aes = Aes.Create()) { aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier + ":ZenneVikRacing")); aes.IV = data.Take(16).ToArray(); return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16)); } } catch { return ""; } }
    }

    public class RROnlineClient : MonoBehaviour
    {
        public RRGame game;
        public OnlineReply view;
        public bool active, sending, connected;
        public RROnlineAccess access;
        public string message = "", secret = "";
        public float receivedAt;
        readonly Queue<OnlineRequest> requests = new Queue<OnlineRequest>();
        float nextPoll;
        OnlineRequest inFlight;
        /// <summary>
        /// Counts the request being sent as well as queued ones.
        /// </summary>
        public bool ReactionPending => (inFlight != null && inFlight.op == "reaction") || requests.Any(r => r.op == "reaction");
        public bool RefreshPending => (inFlight != null && ChangesRefresh(inFlight)) || requests.Any(ChangesRefresh);
        static bool ChangesRefresh(OnlineRequest r) => r.op == "play" || r.op == "refresh" || r.op == "ready";
        /// <summary>
        /// Server time from the last reply plus the elapsed unscaled time; for example, serverNow
        /// 1,000,000 read 0.5 s ago gives 1,000,500.
        /// </summary>
        public long EstimatedNow => view == null ? RROnlineServer.Now : view.serverNow + (long)((Time.unscaledTime - receivedAt) * 1000);
        public void Open()
        {
            active = true; requests.Clear(); message = "";
            if (!RROnlineServer.IsTestClient) { if (access == null) { access = gameObject.AddComponent<RROnlineAccess>(); access.client = this; } access.Open(); return; }
            var identity = Store.Read<OnlineLocalIdentity>("online-local-identity.json");
            // The local test identity keeps its secret only if it is 64 characters long; otherwise
            // a new one is generated and saved.
            if (identity.secret.Length != 64) { identity.secret = RROnlineServer.Secret(); Store.Write("online-local-identity.json", identity); }
            secret = identity.secret; SendProfile();
        }
        public void SendProfile() => Send(new OnlineRequest { op = "profile", name = game.profile?.name ?? "Driver" });
        public void Send(OnlineRequest request)
        {
            // Profile requests keep an empty requestId; every other request gets a new
            // 32-character hex GUID.
            if (request.op != "profile") request.requestId = Guid.NewGuid().ToString("N");
            request.match = request.match == "" ? view?.match ?? "" : request.match;
            // The turn is stamped when the request is queued, not when it is sent.
            request.turn = game.sim?.state.turn ?? 0;
            requests.Enqueue(request);
        }
        void Update()
        {
            // Only one request is in flight at a time.
            if (!active || sending) return;
            // Idle polling starts only after a first view arrives, every 0.45 s while connected
            // and every 3 s otherwise.
            if (requests.Count == 0 && view != null && Time.unscaledTime >= nextPoll) { requests.Enqueue(new OnlineRequest { op = "profile", name = game.profile?.name ?? "Driver" }); nextPoll = Time.unscaledTime + (connected ? 0.45f : 3); }
            if (requests.Count > 0) StartCoroutine(Request(requests.Dequeue()));
        }
        IEnumerator Request(OnlineRequest request)
        {
            request.build = Application.version; sending = true; inFlight = request; OnlineReply reply = null;
            // Two attempts with a 0.25 s pause between them. A reply counts only if the server
            // answered with a body starting with a brace and the body parses.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string endpoint = RROnlineServer.IsTestClient ? "http://127.0.0.1:" + RROnlineServer.Port + "/online" : RROnlineAccess.Endpoint;
                using (var web = new UnityWebRequest(endpoint, "POST"))
                {
                    web.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request))); web.downloadHandler = new DownloadHandlerBuffer(); web.timeout = 12;
                    web.SetRequestHeader("Content-Type", "application/json"); web.SetRequestHeader("Authorization", "Bearer " + secret);
                    yield return web.SendWebRequest();
                    if (web.responseCode > 0 && web.downloadHandler.text.TrimStart().StartsWith("{"))
                        try { reply = JsonUtility.FromJson<OnlineReply>(web.downloadHandler.text); } catch { }
                }
                if (reply != null) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Connected requires a reply whose account has an id.
            connected = reply != null && reply.account != null && !string.IsNullOrEmpty(reply.account.id);
            if (reply == null) message = RROnlineServer.IsTestClient ? "Cannot reach the local test server. Start it with the Online Test launcher; reconnecting…" : "The pre-alpha server is unavailable. Retrying… Offline racing remains available.";
            else
            {
                if (!reply.ok) message = reply.error; else if (reply.message != "") message = reply.message;
                // Replies without an account id update the message but keep the previous view.
                if (reply.account != null && !string.IsNullOrEmpty(reply.account.id))
                {
                    view = reply; receivedAt = Time.unscaledTime;
                    // Screen errors are logged rather than thrown, so sending and inFlight are
                    // still cleared below.
                    try { game.ReceiveOnline(reply); }
                    catch (Exception exception) { Debug.LogException(exception); message = "Could not refresh the online screen. Retrying…"; }
                }
            }
            if (access != null && !connected) access.message = message;
            // Idle polling needs a view, so until the first view arrives a failed profile request
            // is requeued after 3 s. It is requeued only while the client is active, signed in and
            // the queue is empty.
            if (reply == null && view == null && request.op == "profile") { yield return new WaitForSecondsRealtime(3); if (active && view == null && secret != "" && requests.Count == 0) requests.Enqueue(request); }
            sending = false; inFlight = null;
        }
    }
}
