// Stand-in for the maker's feedback service (RRReports.Endpoint), which can't be had here. It listens on
// 127.0.0.1:<port>, stores each report it receives as <folder>/<id>.json and answers {"saved":true,"id":<that id>},
// as the game expects before it deletes the report from its feedback-outbox. A body that is not a JSON object
// with a usable "id" gets {"saved":false,"error":...} and status 400.
// Usage: FeedbackServer [port] [folder]   (or RR_FEEDBACK_PORT / RR_FEEDBACK_DIR; defaults 8891 and ./feedback-reports)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

static class Program
{
    static int Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("RR_FEEDBACK_PORT") ?? "8891";
        string folder = Path.GetFullPath(args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("RR_FEEDBACK_DIR") ?? "feedback-reports");
        Directory.CreateDirectory(folder);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(port) + "/");
        listener.Start();
        Console.WriteLine("FEEDBACK_SERVER_READY http://127.0.0.1:" + port + "/api/desktop-feedback " + folder);
        while (true)
        {
            var context = listener.GetContext();
            int status = 200; string reply;
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/desktop-feedback") { status = 404; throw new InvalidDataException("Not found."); }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string id;
                try
                {
                    using var json = JsonDocument.Parse(body);
                    if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("id", out var value) || value.ValueKind != JsonValueKind.String)
                        throw new InvalidDataException("The report has no id.");
                    id = value.GetString();
                }
                catch (JsonException e) { throw new InvalidDataException("The report is not JSON: " + e.Message); }
                if (id.Length == 0 || id.Length > 100 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) throw new InvalidDataException("The report id is not usable.");
                File.WriteAllText(Path.Combine(folder, id + ".json"), body);
                reply = JsonSerializer.Serialize(new { saved = true, id });
                Console.WriteLine("saved " + id);
            }
            catch (Exception e)
            {
                if (status == 200) status = 400;
                reply = JsonSerializer.Serialize(new { saved = false, error = e.Message });
                Console.WriteLine("refused: " + e.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
