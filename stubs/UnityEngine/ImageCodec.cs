// Stand-in for Unity's image codecs (no registry serves UnityEngine): a PNG's size is read, and PNG or JPEG files are written as valid blank images.
using System;
using System.IO;
using System.IO.Compression;

namespace StandIn
{
    public static class ImageCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // The width and height in a PNG's IHDR; false when the data is not a PNG.
        public static bool ReadPngSize(byte[] data, out int w, out int h)
        {
            w = h = 0;
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            w = ReadBE(data, 16); h = ReadBE(data, 20);
            return w > 0 && h > 0;
        }

        // A transparent w x h RGBA PNG.
        public static byte[] BlankPng(int w, int h)
        {
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(new byte[(w * 4 + 1) * h]);
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // A grey w x h baseline JPEG: one component, every 8x8 block coded as DC difference 0 then end of block,
        // with one-code Huffman tables, so each block is the two bits 00.
        public static byte[] BlankJpeg(int w, int h)
        {
            var s = new MemoryStream();
            s.Write(new byte[] { 0xFF, 0xD8 });
            var dqt = new byte[65]; Array.Fill(dqt, (byte)1); dqt[0] = 0;
            Segment(s, 0xDB, dqt);
            Segment(s, 0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0 });
            var dht = new byte[18]; dht[1] = 1;
            Segment(s, 0xC4, dht);
            dht[0] = 0x10; Segment(s, 0xC4, dht);
            Segment(s, 0xDA, new byte[] { 1, 1, 0, 0, 63, 0 });
            int bits = ((w + 7) / 8) * ((h + 7) / 8) * 2;
            var data = new byte[(bits + 7) / 8];
            if (bits % 8 != 0) data[data.Length - 1] = (byte)(0xFF >> (bits % 8));
            s.Write(data);
            s.Write(new byte[] { 0xFF, 0xD9 });
            return s.ToArray();
        }

        static void Segment(Stream s, byte marker, byte[] body)
        {
            s.Write(new byte[] { 0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2) });
            s.Write(body);
        }

        static void Chunk(Stream s, string kind, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            BE(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        static uint Crc(uint crc, byte[] b, int off = 0, int len = -1)
        {
            for (int i = off; i < off + (len < 0 ? b.Length : len); i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static int ReadBE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    }
}
