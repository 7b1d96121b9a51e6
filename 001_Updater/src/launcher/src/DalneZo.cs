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
    protected override WebRequest GetWebRequest(Uri uri) {
        WebRequest request = base.GetWebRequest(uri);
        request.Timeout = 15000;
        HttpWebRequest http = request as HttpWebRequest;
        if (http != null) http.ReadWriteTimeout = 30000;
        return request;
    }
}
