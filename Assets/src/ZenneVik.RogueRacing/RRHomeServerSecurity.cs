using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenneVik.RogueRacing
{
    // The home server's host key (RR_ONLINE_HOST_KEY): 64 hexadecimal characters, as RROnlineServer.Secret() makes them.
    // The host proves itself with it (Authorization: Bearer <key>) for its own requests such as _host_access.
    public sealed class RRHomeServerSecurity
    {
        readonly byte[] key;

        public RRHomeServerSecurity(string privateGatewayKey)
        {
            // Hex also rejects null, so a missing key throws here and never reaches the byte
            // conversion.
            if (!Hex(privateGatewayKey)) throw new ArgumentException("The host key must be 64 hexadecimal characters.");
            key = Encoding.ASCII.GetBytes(privateGatewayKey);
        }

        // Account ids and keys are SHA-256 sized, lower-case hex (RROnlineServer.Hash and Secret).
        public static bool Hex(string value)
        {
            // Only 0-9 and lower-case a-f count, so an upper-case hex string of the right length
            // is rejected.
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        public bool Host(string secret)
        {
            // FixedTimeEquals takes the same time wherever the bytes differ, so timing does not
            // show how much matched. A secret of another length is false.
            return secret != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(secret), key);
        }
    }
}
