// Stand-in for the game (not the game): ZPackage, a binary buffer that writes and reads values in order.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public class ZPackage
{
    MemoryStream stream;
    BinaryWriter writer;
    BinaryReader reader;

    public ZPackage() { Init(new MemoryStream()); }
    public ZPackage(byte[] data) { Init(new MemoryStream()); if (data != null) stream.Write(data, 0, data.Length); stream.Position = 0; }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64)) { }

    void Init(MemoryStream s)
    {
        stream = s;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public void Clear() { stream.SetLength(0); stream.Position = 0; }
    public int Size() => (int)stream.Length;
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }

    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    /// <summary>
    /// A null string is written here as an empty one, though BinaryWriter.Write(string) itself
    /// throws ArgumentNullException on null, so ReadString gives back "" rather than null.
    /// </summary>
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(byte[] v) { v = v ?? Array.Empty<byte>(); writer.Write(v.Length); writer.Write(v); }

    public void WriteCompressed(ZPackage pkg)
    {
        var ms = new MemoryStream();
        using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true))
        {
            byte[] raw = pkg?.GetArray() ?? Array.Empty<byte>();
            z.Write(raw, 0, raw.Length);
        }
        Write(ms.ToArray());
    }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public byte[] ReadByteArray() { int n = reader.ReadInt32(); return reader.ReadBytes(n); }

    public ZPackage ReadCompressedPackage()
    {
        byte[] packed = ReadByteArray();
        using (var z = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
        using (var outMs = new MemoryStream())
        {
            z.CopyTo(outMs);
            return new ZPackage(outMs.ToArray());
        }
    }
}
