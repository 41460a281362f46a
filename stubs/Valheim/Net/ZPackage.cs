// Stand-in for the game's ZPackage: a byte buffer written and read in order, for the values the
// game and the mod send (bool, int, long, float, string, Vector3, a nested package, bytes).
// GetArray and the byte[] constructor round-trip it for real.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public void Write(bool data) => _writer.Write(data);
    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? string.Empty);

    public void Write(Vector3 v3)
    {
        _writer.Write(v3.x);
        _writer.Write(v3.y);
        _writer.Write(v3.z);
    }

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public bool ReadBool() => _reader.ReadBoolean();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>Every byte written, whatever has been read.</summary>
    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public override string ToString() => "ZPackage(" + _stream.Length + " bytes)";

    /// <summary>Writes a routed call's argument by its runtime type.</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case bool b: Write(b); break;
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case ZPackage p: Write(p); break;
            case byte[] a: Write(a); break;
            default: throw new ArgumentException("ZPackage cannot carry a " + (value?.GetType().Name ?? "null"));
        }
    }

    /// <summary>Reads a routed call's argument as the handler's parameter type.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(byte[])) return ReadByteArray();
        throw new ArgumentException("ZPackage cannot carry a " + type.Name);
    }
}
