/*
 * Tests the peer protocol at two levels. A datagram with packets must survive ToBytes and
 * FromBytes, and malformed bytes must be refused with specific exceptions. OrionBridge must
 * exchange datagrams with the COM peer in both directions. The last test relies on Connect
 * creating an OrionCoreStandIn, which it reads through Current, and marks that peer down to check
 * that a failed send disconnects.
 */
using System;
using System.IO;
using System.Net;
using Gardalor.OrionCOMBridge;
using Gardalor.OrionCOMPacket;
using Gardalor.OrionPeer;
using Xunit;

namespace Gardalor.Tests
{
    public class OrionProtocolTests
    {
        /// <summary>
        /// The 500 ms part makes the round trip check that milliseconds are kept, not only whole
        /// seconds.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 3, 4, 5, 6, 7, 500);

        [Fact]
        public void DatagramComesBackFromItsBytes()
        {
            // A non-default source address checks that the address is encoded and not filled in on
            // reading.
            OrionDatagram datagram = new OrionDatagram(OrionOpcode.ClientEvent) { SourceAddress = IPAddress.Parse("127.0.0.5") };
            datagram.AddPacket(new OrionEventPacket(7, OrionCameraEvent.OnMDetectorAlarmBegin, Time));
            // Camera -1 and a time one day later check negative ids and the date part.
            datagram.AddPacket(new OrionEventPacket(-1, OrionCameraEvent.oneAbandonedObjectEnd, Time.AddDays(1)));

            OrionDatagram back = OrionDatagram.FromBytes(datagram.ToBytes());

            Assert.Equal(OrionOpcode.ClientEvent, back.Opcode);
            Assert.Equal(IPAddress.Parse("127.0.0.5"), back.SourceAddress);
            Assert.Equal(2, back.Packets.Length);
            Assert.Equal(7, back.Packets[0].CameraID);
            Assert.Equal(OrionCameraEvent.OnMDetectorAlarmBegin, back.Packets[0].EventType);
            Assert.Equal(Time, back.Packets[0].EventTime);
            Assert.Equal(-1, back.Packets[1].CameraID);
            Assert.Equal(OrionCameraEvent.oneAbandonedObjectEnd, back.Packets[1].EventType);
            Assert.Equal(Time.AddDays(1), back.Packets[1].EventTime);
        }

        [Fact]
        public void WrongTagOrShortDataIsRefused()
        {
            OrionDatagram datagram = new OrionDatagram(OrionOpcode.CameraCmd);
            datagram.AddPacket(new OrionEventPacket(3, OrionCameraEvent.OnPTZCommand, Time));
            byte[] bytes = datagram.ToBytes();

            byte[] wrongTag = (byte[])bytes.Clone();
            // Changing the first byte to another parameter type tag must make FromBytes throw
            // InvalidDataException.
            wrongTag[0] = (byte)OrionParamType.cFloat;
            Assert.Throws<InvalidDataException>(() => OrionDatagram.FromBytes(wrongTag));

            // Dropping only the last byte must give EndOfStreamException rather than a partial
            // datagram.
            byte[] shortData = new byte[bytes.Length - 1];
            Array.Copy(bytes, shortData, shortData.Length);
            Assert.Throws<EndOfStreamException>(() => OrionDatagram.FromBytes(shortData));
        }

        [Fact]
        public void BridgeExchangesDatagramsWithThePeer()
        {
            OrionDatagram fromPeer = null;
            bool disconnected = false;
            OrionBridge bridge = new OrionBridge
            {
                OnEventReceivedHandler = d => fromPeer = d,
                OnDisconnectedHandler = () => disconnected = true,
                OwnIPAddress = IPAddress.Parse("127.0.0.9")
            };

            Assert.True(bridge.Connect(string.Empty));
            OrionCoreStandIn peer = OrionCoreStandIn.Current;
            Assert.True(bridge.IsConnected);

            bridge.Send(new OrionDatagram(OrionOpcode.ClientInfoResponse));
            Assert.Equal(OrionOpcode.ClientInfoResponse, peer.Received[0].Opcode);
            // The datagram was built without an address, so the bridge must set OwnIPAddress as
            // the source on sending.
            Assert.Equal(IPAddress.Parse("127.0.0.9"), peer.Received[0].SourceAddress);

            OrionDatagram query = new OrionDatagram(OrionOpcode.CameraStateQuery);
            query.AddPacket(new OrionEventPacket(4, OrionCameraEvent.OnCameraConnected, Time));
            // The peer hands raw bytes to each advised sink, and the bridge must parse them before
            // calling OnEventReceivedHandler.
            peer.SendToClients(query);
            Assert.Equal(OrionOpcode.CameraStateQuery, fromPeer.Opcode);
            Assert.Equal(4, fromPeer.Packets[0].CameraID);

            // NewEvent now throws COMException. Send must absorb it, since the test goes on, and
            // must then call OnDisconnectedHandler and clear IsConnected.
            peer.IsDown = true;
            bridge.Send(new OrionDatagram(OrionOpcode.ClientEvent));
            Assert.True(disconnected);
            Assert.False(bridge.IsConnected);
        }
    }
}
