// Stand-in for Valheim's ZPackage: a byte buffer that values are written to and read back from.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    MemoryStream stream = new MemoryStream();
    BinaryWriter writer;
    BinaryReader reader;

    public ZPackage() { Open(); }
    public ZPackage(byte[] data) { stream.Write(data, 0, data.Length); stream.Position = 0; Open(); }
    public ZPackage(byte[] data, int dataSize) { stream.Write(data, 0, dataSize); stream.Position = 0; Open(); }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }

    void Open()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public void Clear() { writer.Flush(); stream.SetLength(0); stream.Position = 0; }
    public void Load(byte[] data) { Clear(); stream.Write(data, 0, data.Length); stream.Position = 0; }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) { writer.Flush(); stream.Position = pos; }
    public int GetPos() => (int)stream.Position;
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public int GetHash()
    {
        using var sha = SHA512.Create();
        return BitConverter.ToInt32(sha.ComputeHash(GetArray()), 0);
    }

    public void Write(byte data) => writer.Write(data);
    public void Write(sbyte data) => writer.Write(data);
    public void Write(char data) => writer.Write(data);
    public void Write(short data) => writer.Write(data);
    public void Write(ushort data) => writer.Write(data);
    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(ulong data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(byte[] array) { writer.Write(array.Length); writer.Write(array); }
    public void Write(byte[] array, int length) { writer.Write(length); writer.Write(array, 0, length); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Vector2i v) { writer.Write(v.x); writer.Write(v.y); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }

    public byte ReadByte() => reader.ReadByte();
    public sbyte ReadSByte() => reader.ReadSByte();
    public char ReadChar() => reader.ReadChar();
    public short ReadShort() => reader.ReadInt16();
    public ushort ReadUShort() => reader.ReadUInt16();
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        // This stub rejects a negative length or one longer than the bytes left with an
        // EndOfStreamException. Valheim's ZPackage passes the length straight to
        // BinaryReader.ReadBytes, which throws only on a negative count and otherwise returns a
        // shorter array when the package ends early.
        if (length < 0 || length > stream.Length - stream.Position) throw new EndOfStreamException("Byte array length " + length + " exceeds the package.");
        return reader.ReadBytes(length);
    }
    public byte[] ReadByteArray(int num)
    {
        if (num < 0 || num > stream.Length - stream.Position) throw new EndOfStreamException("Byte array length " + num + " exceeds the package.");
        return reader.ReadBytes(num);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public void ReadPackage(ref ZPackage pkg) => pkg = ReadPackage();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
