// Stand-in for Unity's image encoders/decoders (no registry serves UnityEngine): PNG read and write, baseline JPEG write.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace StandIn
{
    public static class ImageCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // ---- PNG ----
        // Pixels are bottom row first (Unity's order); PNG rows are top first.
        public static byte[] EncodePng(int w, int h, Color[] px, bool alpha)
        {
            int ch = alpha ? 4 : 3;
            var raw = new byte[(w * ch + 1) * h];
            Color last = Color.clear;
            Color32 c = last;
            for (int y = 0; y < h; y++)
            {
                int o = y * (w * ch + 1) + 1, row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    // Runs of one colour are converted once.
                    if (!px[row + x].Equals(last)) { last = px[row + x]; c = last; }
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static bool DecodePng(byte[] data, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = ReadBE(data, p);
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int d = p + 8;
                if (len < 0 || d + len > data.Length) return false;
                if (kind == "IHDR") { w = ReadBE(data, d); h = ReadBE(data, d + 4); depth = data[d + 8]; type = data[d + 9]; interlace = data[d + 12]; }
                else if (kind == "PLTE") palette = Slice(data, d, len);
                else if (kind == "tRNS") trns = Slice(data, d, len);
                else if (kind == "IDAT") idat.Write(data, d, len);
                else if (kind == "IEND") break;
                p = d + len + 4;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || channels == 0 || interlace != 0 || (type == 3 && palette == null)) return false;
            alpha = type == 4 || type == 6 || trns != null;

            byte[] raw;
            idat.Position = 0;
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress))
            using (var o = new MemoryStream()) { zs.CopyTo(o); raw = o.ToArray(); }

            int bitsPerPixel = channels * depth, stride = (w * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
            if (raw.Length < (stride + 1) * h) return false;
            var prev = new byte[stride];
            var cur = new byte[stride];
            px = new Color32[w * h];
            int maxv = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                for (int x = 0; x < w; x++)
                {
                    // One sample per channel, scaled to 8 bits (16-bit samples keep their high byte).
                    int Sample(int k)
                    {
                        int bit = (x * channels + k) * depth;
                        if (depth == 16) return cur[bit / 8];
                        if (depth == 8) return cur[bit / 8];
                        return (cur[bit / 8] >> (8 - depth - bit % 8)) & maxv;
                    }
                    byte S8(int k) => (byte)(depth < 8 && type != 3 ? Sample(k) * 255 / maxv : Sample(k));
                    Color32 col;
                    if (type == 3)
                    {
                        int i = Sample(0);
                        col = new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255);
                    }
                    else if (type == 0 || type == 4) { byte g = S8(0); col = new Color32(g, g, g, type == 4 ? S8(1) : (byte)255); }
                    else col = new Color32(S8(0), S8(1), S8(2), type == 6 ? S8(3) : (byte)255);
                    px[(h - 1 - y) * w + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream s, string kind, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            BE(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        static uint[] crcTable;
        static uint Crc(uint crc, byte[] b, int off, int len)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            for (int i = off; i < off + len; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static int ReadBE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        static byte[] Slice(byte[] b, int o, int n) { var r = new byte[n]; Array.Copy(b, o, r, 0, n); return r; }

        // ---- JPEG (baseline, YCbCr 4:4:4, the standard tables of ITU T.81 Annex K) ----
        static readonly int[] ZigZag = { 0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly int[] LumQ = { 16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly int[] ChrQ = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        static readonly byte[] DcLumBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] DcChrBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] DcVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] AcLumBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] AcLumVals = {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa };
        static readonly byte[] AcChrBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] AcChrVals = {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa };

        // code and length per symbol, built from the table's count-per-length list
        static (int code, int len)[] Codes(byte[] bits, byte[] vals)
        {
            var t = new (int, int)[256];
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                for (int i = 0; i < bits[len - 1]; i++) t[vals[k++]] = (code++, len);
                code <<= 1;
            }
            return t;
        }

        sealed class BitWriter
        {
            public readonly MemoryStream Out = new MemoryStream();
            int acc, n;
            public void Put(int code, int len)
            {
                for (int i = len - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((code >> i) & 1);
                    if (++n == 8) { Out.WriteByte((byte)acc); if (acc == 0xFF) Out.WriteByte(0); acc = 0; n = 0; }
                }
            }
            public void Flush() { while (n != 0) Put(1, 1); }
        }

        public static byte[] EncodeJpeg(int w, int h, Color[] px, int quality)
        {
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int[] Scaled(int[] q) { var r = new int[64]; for (int i = 0; i < 64; i++) r[i] = Math.Clamp((q[i] * scale + 50) / 100, 1, 255); return r; }
            int[] lq = Scaled(LumQ), cq = Scaled(ChrQ);

            var o = new MemoryStream();
            void Marker(int m, params byte[] body)
            {
                o.WriteByte(0xFF); o.WriteByte((byte)m);
                if (body == null) return;
                o.WriteByte((byte)((body.Length + 2) >> 8)); o.WriteByte((byte)(body.Length + 2));
                o.Write(body, 0, body.Length);
            }
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            Marker(0xE0, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);
            var dqt = new List<byte> { 0 };
            for (int i = 0; i < 64; i++) dqt.Add((byte)lq[ZigZag[i]]);
            dqt.Add(1);
            for (int i = 0; i < 64; i++) dqt.Add((byte)cq[ZigZag[i]]);
            Marker(0xDB, dqt.ToArray());
            Marker(0xC0, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1);
            var dht = new List<byte>();
            void Table(byte id, byte[] bits, byte[] vals) { dht.Add(id); dht.AddRange(bits); dht.AddRange(vals); }
            Table(0x00, DcLumBits, DcVals); Table(0x10, AcLumBits, AcLumVals); Table(0x01, DcChrBits, DcVals); Table(0x11, AcChrBits, AcChrVals);
            Marker(0xC4, dht.ToArray());
            Marker(0xDA, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0);

            var dcL = Codes(DcLumBits, DcVals); var acL = Codes(AcLumBits, AcLumVals);
            var dcC = Codes(DcChrBits, DcVals); var acC = Codes(AcChrBits, AcChrVals);
            var cos = new double[64];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++) cos[u * 8 + x] = (u == 0 ? Math.Sqrt(0.5) : 1.0) * 0.5 * Math.Cos((2 * x + 1) * u * Math.PI / 16);

            var bw = new BitWriter();
            var blk = new double[3][] { new double[64], new double[64], new double[64] };
            var tmp = new double[64];
            int[] pred = new int[3];
            var z = new int[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    // A block of one source colour is converted once (same samples as converting each pixel).
                    Color first = px[(h - 1 - Math.Min(by, h - 1)) * w + bx];
                    bool same = true;
                    for (int y = 0; y < 8 && same; y++)
                        for (int x = 0; x < 8 && same; x++)
                            same = px[(h - 1 - Math.Min(by + y, h - 1)) * w + Math.Min(bx + x, w - 1)].Equals(first);
                    for (int y = 0; y < (same ? 1 : 8); y++)
                        for (int x = 0; x < (same ? 1 : 8); x++)
                        {
                            // JPEG rows run top to bottom; edge blocks repeat the last row/column.
                            int sx = Math.Min(bx + x, w - 1), sy = h - 1 - Math.Min(by + y, h - 1);
                            Color32 c = px[sy * w + sx];
                            double r = c.r, g = c.g, b = c.b;
                            blk[0][y * 8 + x] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
                            blk[1][y * 8 + x] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                            blk[2][y * 8 + x] = 0.5 * r - 0.418688 * g - 0.081312 * b;
                        }
                    if (same) for (int k = 0; k < 3; k++) Array.Fill(blk[k], blk[k][0]);
                    for (int k = 0; k < 3; k++)
                    {
                        double[] f = blk[k];
                        int[] q = k == 0 ? lq : cq;
                        Array.Clear(z);
                        bool flat = true;
                        for (int i = 1; i < 64 && flat; i++) flat = f[i] == f[0];
                        // A flat block has only its DC term (8 x the sample value); others get the full 2-D DCT.
                        if (flat) z[0] = (int)Math.Round(8 * f[0] / q[0]);
                        else
                        {
                            for (int v = 0; v < 8; v++)
                                for (int x = 0; x < 8; x++) { double s = 0; for (int y = 0; y < 8; y++) s += cos[v * 8 + y] * f[y * 8 + x]; tmp[v * 8 + x] = s; }
                            for (int v = 0; v < 8; v++)
                                for (int u = 0; u < 8; u++)
                                {
                                    double s = 0;
                                    for (int x = 0; x < 8; x++) s += cos[u * 8 + x] * tmp[v * 8 + x];
                                    z[v * 8 + u] = (int)Math.Round(s / q[v * 8 + u]);
                                }
                        }
                        var dc = k == 0 ? dcL : dcC; var ac = k == 0 ? acL : acC;
                        int diff = z[0] - pred[k]; pred[k] = z[0];
                        int cat = Category(diff);
                        bw.Put(dc[cat].code, dc[cat].len);
                        if (cat > 0) bw.Put(diff < 0 ? diff - 1 : diff, cat);
                        int run = 0;
                        for (int i = 1; i < 64; i++)
                        {
                            int a = z[ZigZag[i]];
                            if (a == 0) { run++; continue; }
                            while (run > 15) { bw.Put(ac[0xF0].code, ac[0xF0].len); run -= 16; }
                            cat = Category(a);
                            int sym = (run << 4) | cat;
                            bw.Put(ac[sym].code, ac[sym].len);
                            bw.Put(a < 0 ? a - 1 : a, cat);
                            run = 0;
                        }
                        if (run > 0) bw.Put(ac[0].code, ac[0].len);
                    }
                }
            bw.Flush();
            bw.Out.WriteTo(o);
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }

        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }
    }
}
