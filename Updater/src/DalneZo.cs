/*
 * Declares the shapes of a release manifest (files with url, SHA-256 and size) and a signed
 * envelope carrying a payload, plus a WebClient that bounds every request with timeouts. A timer
 * aborts a request that gets no response within its timeout, and async downloads push it back 30
 * seconds on each response or progress event.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class ReleaseFile { public string path; public string url; public string sha256; public long size; }
class Release { public string version; public string executable; public ReleaseFile[] files; }
class Envelope { public string payload; public string signature; }

class UpdateClient: WebClient {
    System.Threading.Timer watchdog;
    protected override WebRequest GetWebRequest(Uri uri) {
        WebRequest request = base.GetWebRequest(uri);
        request.Timeout = 15000;
        HttpWebRequest http = request as HttpWebRequest;
        if (http != null) http.ReadWriteTimeout = 30000;
        // Only one watchdog is kept per client, so a new request replaces the previous request's
        // timer.
        if (watchdog != null) watchdog.Dispose();
        // Fires once after 15000 ms and aborts the request passed as state; the infinite period
        // prevents repeats.
        watchdog = new System.Threading.Timer(state => ((WebRequest)state).Abort(), request, request.Timeout, Timeout.Infinite);
        return request;
    }
    protected override WebResponse GetWebResponse(WebRequest request) {
        // Synchronous calls drop the watchdog, leaving Timeout and ReadWriteTimeout to bound the
        // wait.
        if (watchdog != null) { watchdog.Dispose(); watchdog = null; }
        return base.GetWebResponse(request);
    }
    protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result) {
        WebResponse response = base.GetWebResponse(request, result);
        if (watchdog != null) watchdog.Change(30000, Timeout.Infinite);
        return response;
    }
    protected override void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e) {
        // Each progress event restarts the 30-second countdown, so only a 30-second stall aborts
        // the download.
        if (watchdog != null) watchdog.Change(30000, Timeout.Infinite);
        base.OnDownloadProgressChanged(e);
    }
}
