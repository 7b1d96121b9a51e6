// The launcher's jobs (Updater/, ZenneVikLauncher.exe), each run as a user runs it: with Mono, under Xvfb where a window opens,
// in a temp copy of the build output. No key is made and nothing is signed: feeds and manifests here carry no valid signature.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;
#pragma warning disable CA1416 // Linux only: the launcher runs with Mono

namespace ZenneVik.RogueRacing.Tests
{
    public class LauncherTests : IDisposable
    {
        string dir;
        /// <summary>
        /// dir stays null when Install fails before creating the folder, so there is nothing to
        /// delete.
        /// </summary>
        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        void Install()
        {
            string built = Path.Combine(AppContext.BaseDirectory, "ZenneVikLauncher.exe");
            Assert.True(File.Exists(built), "launcher not built beside the tests: " + built);
            dir = Path.Combine(Path.GetTempPath(), "rr-launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the launcher itself is copied, so every file it writes lands in this temp
            // folder and is removed with it.
            File.Copy(built, Path.Combine(dir, "ZenneVikLauncher.exe"));
        }

        // A stand-in for the game's start program: a script that records its arguments and working folder.
        static void StandInGame(string folder)
        {
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "RogueRacing.exe");
            // The script writes its arguments and its working folder to args.txt in that folder;
            // PlayStartsActiveVersionWithUpdateChecked reads both from there.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$* $PWD\" > \"$PWD/args.txt\"\n");
            // Without the execute bit the launcher cannot start the script.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        int Run(bool window, Dictionary<string, string> env, params string[] args)
        {
            // The -a flag makes xvfb-run pick a free display number, so concurrent window runs
            // don't collide.
            var psi = new ProcessStartInfo(window ? "xvfb-run" : "mono") { WorkingDirectory = dir, UseShellExecute = false };
            if (window) { psi.ArgumentList.Add("-a"); psi.ArgumentList.Add("mono"); }
            psi.ArgumentList.Add(Path.Combine(dir, "ZenneVikLauncher.exe"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            // These variables might be inherited from the test runner's environment; removing them
            // means only the values a test passes take effect.
            foreach (var k in new[] { "RR_LAUNCHER_TEST", "RR_LAUNCHER_FEED_FILE", "RR_LAUNCHER_OFFLINE", "RR_LAUNCHER_CHOICE" }) psi.Environment.Remove(k);
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            using var p = Process.Start(psi); // throws when mono or xvfb-run is missing: the test fails
            // Killing the whole process tree also stops xvfb-run and mono, so a hung launcher
            // leaves nothing running.
            if (!p.WaitForExit(60000)) { p.Kill(true); Assert.Fail("launcher did not finish"); }
            return p.ExitCode;
        }

        // Proxy settings on a closed port of this machine: the feed and files can't be fetched, and no outside host is called.
        static Dictionary<string, string> Offline()
        {
            // Port 0 has the OS pick a free port, and the listener is stopped right away, so
            // nothing accepts connections there when the launcher uses it as a proxy.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            string proxy = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            // An empty no_proxy leaves no host exempt from the proxy.
            return new Dictionary<string, string> { ["http_proxy"] = proxy, ["https_proxy"] = proxy, ["no_proxy"] = "" };
        }

        // A release manifest in the maker's envelope, with a signature that no key of the maker made.
        static string Envelope(string version, string signature)
        {
            // Size 3 equals the three bytes "rr\n" that VerifyPackageReportsUnverifiedPackage
            // writes; the hash matches nothing.
            var manifest = new { version, executable = "RogueRacing.exe", files = new[] { new { path = "RogueRacing.exe",
                url = "https://www.zennevik.com/updates/rogueracing/files/RogueRacing.exe", sha256 = new string('a', 64), size = 3L } } };
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest)));
            return JsonSerializer.Serialize(new { payload, signature });
        }

        [Fact]
        public void SelfTestWritesPass()
        {
            Install();
            Assert.Equal(0, Run(false, null, "--self-test"));
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(dir, "Launcher-self-test.txt")));
        }

        [Theory]
        [InlineData("offline")]
        [InlineData("unsigned")]
        [InlineData("tampered")]
        public void UpdateCheckRefusedLeavesInstalledGamePlayable(string kind)
        {
            Install();
            StandInGame(dir);
            var env = Offline();
            env["RR_LAUNCHER_TEST"] = "1";
            if (kind == "offline") env["RR_LAUNCHER_OFFLINE"] = "1";
            else
            {
                string feed = Path.Combine(dir, "feed.json");
                // In the tampered case the signature is 384 zero bytes, and four base64 characters
                // are prepended to the payload, so the signed bytes change.
                File.WriteAllText(feed, kind == "unsigned" ? Envelope("9.0.0", null)
                    : Envelope("9.0.0", Convert.ToBase64String(new byte[384])).Replace("\"payload\":\"", "\"payload\":\"" + "AAAA"));
                env["RR_LAUNCHER_FEED_FILE"] = feed;
            }
            Assert.Equal(0, Run(true, env));
            var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "Launcher-update-test.json"))).RootElement;
            string status = result.GetProperty("status").GetString();
            Assert.Contains("installed game is still playable", status);
            // For an unsigned feed only the playability part of the status is checked.
            if (kind != "unsigned") Assert.Contains(kind == "offline" ? "offline" : "signature was not valid", status);
            Assert.False(result.GetProperty("ready").GetBoolean());
            Assert.True(result.GetProperty("play").GetBoolean());
            Assert.Equal(0, result.GetProperty("downloaded").GetInt32());
            // A refused update must not create any version folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "versions")));
        }

        [Fact]
        public void VerifyPackageReportsUnverifiedPackage()
        {
            Install();
            string package = Path.Combine(dir, "package"), manifest = Path.Combine(dir, "FILE-MANIFEST.signed.json");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "RogueRacing.exe"), "rr\n");
            File.WriteAllText(manifest, Envelope("0.1.36", Convert.ToBase64String(new byte[384])));
            // A failed verification exits with 1 and writes its reason beside the manifest, not
            // into the package.
            Assert.Equal(1, Run(true, null, "--verify-package", manifest, package));
            Assert.Contains("Update signature was not valid", File.ReadAllText(manifest + ".error"));
            Assert.False(File.Exists(Path.Combine(package, "Launcher-verification.txt")));
        }

        [Fact]
        public void PlayStartsActiveVersionWithUpdateChecked()
        {
            // A user with no connection: the feed can't be read, so the launcher says so and starts the installed game
            // from the active version folder, then closes.
            Install();
            string version = Path.Combine(dir, "versions", "0.1.36");
            StandInGame(version);
            // The active version is a path relative to the install folder, written with a forward
            // slash.
            File.WriteAllText(Path.Combine(dir, "active-version.txt"), "versions/0.1.36");
            Assert.Equal(0, Run(true, Offline()));
            string args = Path.Combine(version, "args.txt");
            // The launcher starts the game and closes, so args.txt can appear after Run returns.
            // The loop polls for up to 100 × 100 ms = 10 s and waits until the file is non-empty,
            // because the shell creates the file before echo writes to it.
            for (int i = 0; i < 100 && !(File.Exists(args) && new FileInfo(args).Length > 0); i++) Thread.Sleep(100);
            // The echo writes "$* $PWD": the argument first, then the working folder, which must
            // be the version folder.
            Assert.Equal("--rr-update-checked " + version, File.ReadAllText(args).Trim());
        }
    }
}
