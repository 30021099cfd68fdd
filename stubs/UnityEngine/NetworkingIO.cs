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
        public NetworkWriter(byte[] buffer) { this.buffer = buffer; }
        public int Position => position;
        public void SeekZero() { position = 0; }
        public byte[] ToArray() { var a = new byte[position]; Array.Copy(buffer, a, position); return a; }
        public byte[] AsArray() => buffer;

        Span<byte> Grow(int n)
        {
            if (position + n > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + n));
            var s = new Span<byte>(buffer, position, n);
            position += n;
            return s;
        }
        public void Write(byte value) { Grow(1)[0] = value; }
        public void Write(sbyte value) { Grow(1)[0] = (byte)value; }
        public void Write(bool value) { Grow(1)[0] = value ? (byte)1 : (byte)0; }
        public void Write(short value) { BinaryPrimitives.WriteInt16LittleEndian(Grow(2), value); }
        public void Write(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value); }
        public void Write(int value) { BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value); }
        public void Write(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value); }
        public void Write(long value) { BinaryPrimitives.WriteInt64LittleEndian(Grow(8), value); }
        public void Write(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), value); }
        public void Write(float value) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value); }
        public void Write(double value) { BinaryPrimitives.WriteDoubleLittleEndian(Grow(8), value); }
        public void Write(string value)
        {
            var bytes = value == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(value);
            Write((ushort)bytes.Length);
            Write(bytes, bytes.Length);
        }
        public void Write(byte[] buffer, int count) { buffer.AsSpan(0, count).CopyTo(Grow(count)); }
        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Vector4 value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(NetworkInstanceId value) { Write(value.Value); }
    }

    public partial class NetworkReader
    {
        readonly byte[] buffer;
        int position;
        public NetworkReader(byte[] buffer) { this.buffer = buffer; }
        public NetworkReader(NetworkWriter writer) { buffer = writer.ToArray(); }
        public int Position => position;
        public int Length => buffer.Length;
        public void SeekZero() { position = 0; }

        ReadOnlySpan<byte> Take(int n)
        {
            if (position + n > buffer.Length) throw new IndexOutOfRangeException("NetworkReader: reading " + n + " bytes at " + position + " past the end (" + buffer.Length + ")");
            var s = new ReadOnlySpan<byte>(buffer, position, n);
            position += n;
            return s;
        }
        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public string ReadString() { int n = ReadUInt16(); return Encoding.UTF8.GetString(Take(n)); }
        public byte[] ReadBytes(int count) => Take(count).ToArray();
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
    }
}
