// Stand-in for the game's ZPackage class (host): a binary buffer with typed writes and reads.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { Open(); }
    public ZPackage(byte[] data) { m_stream.Write(data ?? Array.Empty<byte>(), 0, data?.Length ?? 0); m_stream.Position = 0; Open(); }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64)) { }
    private void Open() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data?.Length ?? 0); if (data != null) m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Vector2s ReadVector2s() => new Vector2s(m_reader.ReadInt32(), m_reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
