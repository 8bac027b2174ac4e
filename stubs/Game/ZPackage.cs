// Stand-in for the game's ZPackage (only the members the plugins use).
using System.IO;
using UnityEngine;

// A byte buffer written and read in order.
public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3()
    {
        return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    }
}
