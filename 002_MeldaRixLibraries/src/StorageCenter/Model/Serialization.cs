using System;
using System.IO;
using System.Text;

namespace MeldaRix.Libraries.StorageCenter.Model
{
    /// <summary>
    /// Writes values into an in-memory buffer: Int32 little-endian, strings as a presence byte,
    /// then length-prefixed UTF-8.
    /// </summary>
    public class SerializationWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public SerializationWriter()
        {
            _writer = new BinaryWriter(_stream, new UTF8Encoding(false));
        }

        public void Write(string value)
        {
            _writer.Write(value != null);
            if (value != null)
            {
                _writer.Write(value);
            }
        }

        public void Write(int value)
        {
            _writer.Write(value);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    /// <summary>
    /// Reads back what SerializationWriter wrote, in the same order.
    /// </summary>
    public class SerializationReader
    {
        private readonly BinaryReader _reader;

        public SerializationReader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data ?? Array.Empty<byte>()), new UTF8Encoding(false));
        }

        public string ReadString()
        {
            return _reader.ReadBoolean() ? _reader.ReadString() : null;
        }

        public int ReadInt32()
        {
            return _reader.ReadInt32();
        }
    }
}
