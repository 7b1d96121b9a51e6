/*
 * Checks signed release details and compares versions for update handling. Verify reads a JSON
 * envelope and checks the RSA SHA-256 signature of its base64 payload against a public key loaded
 * from resources. It then parses the payload and validates its executable name and version,
 * throwing on any failure. Newer compares version strings, and LauncherPath looks upward from the
 * game folder for a launcher executable.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    [Serializable] public class RRUpdateEnvelope { public string payload; public string signature; }
    [Serializable] public class RRUpdateIdentity { public string version; public string executable; }
    public static class RRReleaseUpdates {
        public const string Feed = "https://updates.racing-studio.example/updates/rogueracing/stable.json";
        public static string Latest = "";
        /// <summary>
        /// True only once Latest has been set and equals the running application version.
        /// </summary>
        public static bool OnlineCurrent => Latest != "" && Latest == Application.version;
        public static string Verify(string json) {
            var envelope = JsonUtility.FromJson<RRUpdateEnvelope>(json);
            var payload = Convert.FromBase64String(envelope.payload);
            using (var key = new RSACryptoServiceProvider()) {
                key.FromXmlString(Resources.Load<TextAsset>("Data/update-public-key").text);
                if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new Exception("Invalid update signature");
            }
            var identity = JsonUtility.FromJson<RRUpdateIdentity>(Encoding.UTF8.GetString(payload));
            // The version must be exactly three dot-separated digit groups: "1.4.2" passes, while
            // "1.4" or "1.4.2-beta" throws.
            if (identity.executable != "RogueRacing.exe" || !Regex.IsMatch(identity.version ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+$")) throw new Exception("Invalid release identity");
            return identity.version;
        }
        /// <summary>
        /// False when either string fails to parse; "1.10.0" counts as newer than "1.9.3" because
        /// parts compare as numbers, not text.
        /// </summary>
        public static bool Newer(string published, string installed) => Version.TryParse(published, out var current) && Version.TryParse(installed, out var installedVersion) && current > installedVersion;
        public static string LauncherPath() {
            var directory = new DirectoryInfo(Path.GetDirectoryName(Application.dataPath));
            // Checks the folder that holds the data folder, then at most two parents above it.
            for (var depth = 0; directory != null && depth < 3; depth++, directory = directory.Parent) {
                var candidate = Path.Combine(directory.FullName, "ZenneVikLauncher.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return "";
        }
    }
}
