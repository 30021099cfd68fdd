// Stand-in for UnityEngine.Networking (UNET, no registry serves it): NetworkWriter/NetworkReader over real little-endian byte buffers.
using System;
using System.Buffers.Binary;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        byte[] buffer;
        int position;
        public NetworkWriter() { buffer = new byte[64]; }
        public byte[] ToArray() { var a = new byte[position]; Array.Copy(buffer, a, position); return a; }

        Span<byte> Grow(int n)
        {
            if (position + n > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + n));
            var s = new Span<byte>(buffer, position, n);
            position += n;
            return s;
        }
        public void Write(int value) { BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value); }
        public void Write(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value); }
        public void Write(float value) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        /// <summary>
        /// The id goes out as a fixed four-byte little-endian uint, and ReadNetworkId reads it back
        /// the same way, whereas UNET writes it packed, so byte counts differ from UNET's.
        /// </summary>
        public void Write(NetworkInstanceId value) { Write(value.Value); }
    }

    public partial class NetworkReader
    {
        readonly byte[] buffer;
        int position;
        public NetworkReader(NetworkWriter writer) { buffer = writer.ToArray(); }

        ReadOnlySpan<byte> Take(int n)
        {
            if (position + n > buffer.Length) throw new IndexOutOfRangeException("NetworkReader: reading " + n + " bytes at " + position + " past the end (" + buffer.Length + ")");
            var s = new ReadOnlySpan<byte>(buffer, position, n);
            position += n;
            return s;
        }
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
    }
}
