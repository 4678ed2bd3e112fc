// Stand-in for the game's ZPackage (a binary read/write buffer used by RPCs, ZDOs and save files)
// and StringExtensionMethods.GetStableHashCode (a hash that is the same in every process).
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A growable little-endian byte buffer; reads return what the matching writes stored.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    /// <summary>Replaces the content with <paramref name="data"/> and rewinds.</summary>
    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        array ??= Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg == null ? Array.Empty<byte>() : pkg.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x); m_writer.Write(v.y);
    }

    public byte ReadByte() => Reader().ReadByte();
    public bool ReadBool() => Reader().ReadBoolean();
    public ushort ReadUShort() => Reader().ReadUInt16();
    public int ReadInt() => Reader().ReadInt32();
    public uint ReadUInt() => Reader().ReadUInt32();
    public long ReadLong() => Reader().ReadInt64();
    public ulong ReadULong() => Reader().ReadUInt64();
    public float ReadSingle() => Reader().ReadSingle();
    public double ReadDouble() => Reader().ReadDouble();
    public string ReadString() => Reader().ReadString();

    public byte[] ReadByteArray()
    {
        int n = Reader().ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("byte array length " + n);
        return m_reader.ReadBytes(n);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());

    // Writes are buffered by the writer; flush before reading the same stream.
    private BinaryReader Reader()
    {
        m_writer.Flush();
        return m_reader;
    }
}

/// <summary>The game's deterministic string hash (unlike string.GetHashCode, the same in every process).</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1) break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
