// Part of the Unity stand-in (stubs/UnityEngine): PNG encoding and decoding for Texture2D, written for this stand-in
// from the PNG specification: 8-bit RGB/RGBA written with zlib (System.IO.Compression); 8-bit grey, grey+alpha, RGB,
// RGBA and palette images (not interlaced) read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        static uint Crc(byte[] data, int start, int length)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i++) crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            BigEndian(s, Crc(body, 0, body.Length));
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, channels = tex.HasAlpha ? 4 : 3;
            byte[] pixels = tex.Bytes;
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var header = new MemoryStream();
            BigEndian(header, (uint)w); BigEndian(header, (uint)h);
            header.Write(new byte[] { 8, (byte)(channels == 4 ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * channels];
                for (int y = h - 1; y >= 0; y--) // PNG rows run top to bottom; the texture's row 0 is the bottom one
                {
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < channels; c++) row[1 + x * channels + c] = pixels[(y * w + x) * 4 + c];
                    z.Write(row, 0, row.Length);
                }
            }
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Replaces the texture's size and pixels with the PNG's; false (texture unchanged) when data is not a PNG it reads.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (tex == null || data == null || data.Length < 8) return false;
                // Data without the PNG signature gives false here, JPG data included. Unity's
                // LoadImage decodes JPG as well.
                for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
                int pos = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, paletteAlpha = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string kind = Encoding.ASCII.GetString(data, pos + 4, 4);
                    int at = pos + 8;
                    if (len < 0 || at + len > data.Length) return false;
                    if (kind == "IHDR")
                    {
                        w = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                        h = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                        depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                    }
                    else if (kind == "PLTE") { palette = new byte[len]; Array.Copy(data, at, palette, 0, len); }
                    else if (kind == "tRNS") { paletteAlpha = new byte[len]; Array.Copy(data, at, paletteAlpha, 0, len); }
                    else if (kind == "IDAT") idat.Write(data, at, len);
                    else if (kind == "IEND") break;
                    pos = at + len + 4;
                }
                int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
                // Only 8-bit images that are not interlaced are read here. Any other bit depth or
                // interlaced PNG gives false and leaves the texture unchanged, whereas Unity's
                // loader accepts them.
                if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0 || (type == 3 && palette == null)) return false;
                int stride = w * channels;
                var raw = new byte[(stride + 1) * h];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
                var prior = new byte[stride];
                var line = new byte[stride];
                bool alpha = type == 4 || type == 6 || (type == 3 && paletteAlpha != null);
                var pixels = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                {
                    int filter = raw[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = raw[y * (stride + 1) + 1 + i];
                        int a = i >= channels ? line[i - channels] : 0, b = prior[i], c = i >= channels ? prior[i - channels] : 0;
                        switch (filter)
                        {
                            case 1: x += a; break;
                            case 2: x += b; break;
                            case 3: x += (a + b) / 2; break;
                            case 4:
                                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                                x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break;
                            case 0: break;
                            default: return false;
                        }
                        line[i] = (byte)x;
                    }
                    int o = (h - 1 - y) * w * 4;
                    for (int x = 0; x < w; x++, o += 4)
                    {
                        int s = x * channels;
                        switch (type)
                        {
                            case 0: pixels[o] = pixels[o + 1] = pixels[o + 2] = line[s]; pixels[o + 3] = 255; break;
                            case 4: pixels[o] = pixels[o + 1] = pixels[o + 2] = line[s]; pixels[o + 3] = line[s + 1]; break;
                            case 2: pixels[o] = line[s]; pixels[o + 1] = line[s + 1]; pixels[o + 2] = line[s + 2]; pixels[o + 3] = 255; break;
                            case 6: pixels[o] = line[s]; pixels[o + 1] = line[s + 1]; pixels[o + 2] = line[s + 2]; pixels[o + 3] = line[s + 3]; break;
                            case 3:
                                int k = line[s];
                                if (k * 3 + 2 >= palette.Length) return false;
                                pixels[o] = palette[k * 3]; pixels[o + 1] = palette[k * 3 + 1]; pixels[o + 2] = palette[k * 3 + 2];
                                pixels[o + 3] = paletteAlpha != null && k < paletteAlpha.Length ? paletteAlpha[k] : (byte)255; break;
                        }
                    }
                    var swap = prior; prior = line; line = swap;
                }
                // markNonReadable is ignored, so the texture stays readable. In Unity, true marks
                // the texture as non-readable once loaded, and later reads of its pixels then
                // fail.
                tex.Replace(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, pixels);
                return true;
            }
            catch (InvalidDataException) { return false; }
        }
    }
}
