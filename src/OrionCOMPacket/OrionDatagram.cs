/*
 * Builds and parses one binary message of the alarm protocol. ToBytes writes the opcode, the
 * sender address and the packets as tagged values. FromBytes reads them back in the same order and
 * checks each tag through ReadTag. Integers and the double use BinaryWriter's little-endian
 * layout. The address is ASCII text with a one-byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Gardalor.OrionCOMPacket
{
    /// <summary>
    /// One message of the alarm protocol. On the wire every value is preceded by its OrionParamType
    /// code as one byte: opcode, sender address, packet count, then camera id, event code and time
    /// of each packet.
    /// </summary>
    public class OrionDatagram
    {
        private readonly List<OrionEventPacket> _packets = new List<OrionEventPacket>();

        public OrionDatagram(OrionOpcode opcode)
        {
            Opcode = opcode;
        }

        public OrionOpcode Opcode { get; private set; }

        /// <summary>
        /// Null when the sender gave no address.
        /// </summary>
        public IPAddress SourceAddress { get; set; }

        public OrionEventPacket[] Packets
        {
            // The getter returns a new array each time, so changing it does not change the
            // datagram; AddPacket is the only way to add packets.
            get { return _packets.ToArray(); }
        }

        public void AddPacket(OrionEventPacket packet)
        {
            _packets.Add(packet);
        }

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteInt(writer, (int)Opcode);
                // A null address is written as an empty string, and FromBytes reads an empty
                // string back as null.
                byte[] address = Encoding.ASCII.GetBytes(SourceAddress == null ? string.Empty : SourceAddress.ToString());
                writer.Write((byte)OrionParamType.cShortStr);
                writer.Write((byte)address.Length);
                writer.Write(address);
                // Example: with an empty address and no packets the message is 12 bytes (5 for the
                // opcode, 2 for the address, 5 for the count), and each packet adds 19 (5 + 5 +
                // 9).
                WriteInt(writer, _packets.Count);
                foreach (OrionEventPacket packet in _packets)
                {
                    WriteInt(writer, packet.CameraID);
                    WriteInt(writer, (int)packet.EventType);
                    writer.Write((byte)OrionParamType.cDateTime);
                    // The time is stored as an OLE Automation date, a double of days whose
                    // fraction is the time of day; EventTime's Kind is not stored.
                    writer.Write(packet.EventTime.ToOADate());
                }
                writer.Flush();
                // Flush comes before ToArray so that the writer's buffered bytes are in the
                // result.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Throws InvalidDataException on a value tagged with another type, and EndOfStreamException
        /// on data that ends early.
        /// </summary>
        public static OrionDatagram FromBytes(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                // The opcode is cast without a range check, so an unknown number becomes an enum
                // value with no name.
                OrionDatagram datagram = new OrionDatagram((OrionOpcode)ReadInt(reader));
                ReadTag(reader, OrionParamType.cShortStr);
                int length = reader.ReadByte();
                string address = Encoding.ASCII.GetString(ReadExactly(reader, length));
                // IPAddress.Parse throws FormatException on text that is not an address.
                if (address.Length != 0)
                    datagram.SourceAddress = IPAddress.Parse(address);
                // A zero or negative count reads no packets, and any bytes after the last packet
                // are ignored.
                int count = ReadInt(reader);
                for (int i = 0; i < count; i++)
                {
                    int cameraId = ReadInt(reader);
                    OrionCameraEvent eventType = (OrionCameraEvent)ReadInt(reader);
                    ReadTag(reader, OrionParamType.cDateTime);
                    // DateTime.FromOADate throws ArgumentException on a double outside its valid
                    // range.
                    datagram.AddPacket(new OrionEventPacket(cameraId, eventType, DateTime.FromOADate(reader.ReadDouble())));
                }
                return datagram;
            }
        }

        private static void WriteInt(BinaryWriter writer, int value)
        {
            writer.Write((byte)OrionParamType.cInt);
            writer.Write(value);
        }

        private static int ReadInt(BinaryReader reader)
        {
            ReadTag(reader, OrionParamType.cInt);
            return reader.ReadInt32();
        }

        private static void ReadTag(BinaryReader reader, OrionParamType expected)
        {
            byte tag = reader.ReadByte();
            if (tag != (byte)expected)
                throw new InvalidDataException(string.Format("Expected a {0} value, found type code {1}", expected, tag));
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // throwing, so the length is checked here.
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            return bytes;
        }
    }
}
