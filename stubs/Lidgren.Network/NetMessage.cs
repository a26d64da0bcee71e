// Stand-in for the Lidgren.Network fork's messages, their AES encryption, enums and exception: part of the small
// working replacement in this folder, with only the members that src/, the echo server and the example call.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        StatusChanged,
        ConnectionApproval,
        Data,
        DebugMessage,
        VerboseDebugMessage,
        WarningMessage,
        ErrorMessage
    }

    /// <summary>
    /// Lidgren also has ReceivedInitiation, RespondedAwaitingApproval, RespondedConnect and
    /// Disconnecting, so Connected and Disconnected carry other numbers in this stub than in the
    /// library.
    /// </summary>
    public enum NetConnectionStatus : byte
    {
        None,
        InitiatedConnect,
        Connected,
        Disconnected
    }

    public enum NetDeliveryMethod
    {
        Unreliable,
        ReliableOrdered
    }

    public class NetException : Exception
    {
        public NetException(string message) : base(message)
        {
        }
    }

    public class NetOutgoingMessage
    {
        private readonly MemoryStream m_stream = new MemoryStream();
        private readonly BinaryWriter m_writer;
        internal bool m_encrypted;

        internal NetOutgoingMessage()
        {
            m_writer = new BinaryWriter(m_stream);
        }

        internal byte[] Data => m_stream.ToArray();

        /// <summary>
        /// A bool takes a whole byte in this stub, where Lidgren packs it into a single bit, so
        /// every value here stays byte-aligned.
        /// </summary>
        public void Write(bool value) => m_writer.Write(value);
        public void Write(byte value) => m_writer.Write(value);
        public void Write(sbyte value) => m_writer.Write(value);
        public void Write(short value) => m_writer.Write(value);
        public void Write(ushort value) => m_writer.Write(value);
        public void Write(int value) => m_writer.Write(value);
        public void Write(uint value) => m_writer.Write(value);
        public void Write(long value) => m_writer.Write(value);
        public void Write(ulong value) => m_writer.Write(value);
        public void Write(float value) => m_writer.Write(value);
        public void Write(double value) => m_writer.Write(value);
        public void Write(string value) => m_writer.Write(value ?? "");
        public void Write(byte[] source) => m_writer.Write(source);

        public void Encrypt(NetAESEncryption encryption)
        {
            var cipher = encryption.Encrypt(Data);
            m_stream.SetLength(0);
            m_writer.Write(cipher);
            m_encrypted = true;
        }
    }

    public class NetIncomingMessage
    {
        private byte[] m_data;
        private BinaryReader m_reader;
        internal bool m_encrypted;

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] data)
        {
            MessageType = type;
            SenderConnection = sender;
            SetData(data);
        }

        public NetIncomingMessageType MessageType { get; }
        public NetConnection SenderConnection { get; }
        public bool WasEncrytped { get; set; }
        public int LengthBits => m_data.Length * 8;
        public long Position => m_reader.BaseStream.Position * 8;

        private void SetData(byte[] data)
        {
            m_data = data;
            m_reader = new BinaryReader(new MemoryStream(data));
        }

        public bool ReadBoolean() => m_reader.ReadBoolean();
        public byte ReadByte() => m_reader.ReadByte();
        public sbyte ReadSByte() => m_reader.ReadSByte();
        public short ReadInt16() => m_reader.ReadInt16();
        public ushort ReadUInt16() => m_reader.ReadUInt16();
        public int ReadInt32() => m_reader.ReadInt32();
        public uint ReadUInt32() => m_reader.ReadUInt32();
        public long ReadInt64() => m_reader.ReadInt64();
        public ulong ReadUInt64() => m_reader.ReadUInt64();
        public float ReadSingle() => m_reader.ReadSingle();
        public double ReadDouble() => m_reader.ReadDouble();
        public string ReadString() => m_reader.ReadString();
        public byte[] ReadBytes(int numberOfBytes) => m_reader.ReadBytes(numberOfBytes);

        // Decrypts the message if it came encrypted, and tells whether it did.
        public bool Decrypt(NetAESEncryption encryption)
        {
            if (!m_encrypted)
            {
                return false;
            }

            SetData(encryption.Decrypt(m_data));
            m_encrypted = false;
            return true;
        }
    }

    // AES-256 in CBC mode, keyed by the SHA-256 of the key string; each message carries its own IV in front.
    public class NetAESEncryption
    {
        private readonly byte[] m_key;

        public NetAESEncryption(NetPeer peer, string key)
        {
            m_key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        internal byte[] Encrypt(byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = m_key;
            return aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
        }

        internal byte[] Decrypt(byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = m_key;
            return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        }
    }
}
