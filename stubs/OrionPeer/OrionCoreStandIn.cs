// Stand-in for the alarm system peer's COM server, which cannot be had here: it answers to the
// peer's ProgId, keeps the datagrams that the bridge hands it and sends datagrams to the advised
// IOrionEvent sinks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Gardalor.OrionCOMBridge;
using Gardalor.OrionCOMPacket;

namespace Gardalor.OrionPeer
{
    [ComVisible(true), ProgId(OrionBridge.CoreProgId), ClassInterface(ClassInterfaceType.None)]
    public class OrionCoreStandIn : IOrionCore, IConnectionPointContainer, IConnectionPoint
    {
        /// <summary>
        /// The core that was created last, as the bridge's Connect creates it.
        /// </summary>
        public static OrionCoreStandIn Current;

        private readonly Dictionary<int, IOrionEvent> _sinks = new Dictionary<int, IOrionEvent>();
        private int _lastCookie;

        public OrionCoreStandIn()
        {
            Received = new List<OrionDatagram>();
            Current = this;
        }

        public List<OrionDatagram> Received { get; private set; }

        /// <summary>
        /// A peer that is down refuses every datagram.
        /// </summary>
        public bool IsDown { get; set; }

        public void SendToClients(OrionDatagram datagram)
        {
            foreach (IOrionEvent sink in new List<IOrionEvent>(_sinks.Values))
                sink.OnCommVideoCl(datagram.ToBytes());
        }

        public string DoCommand(string Req)
        {
            throw new NotSupportedException();
        }

        public void NewEvent(object Data)
        {
            if (IsDown)
                throw new COMException("The peer is down");
            Received.Add(OrionDatagram.FromBytes((byte[])Data));
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(IOrionEvent).GUID)
                throw new COMException("No such connection point");
            ppCP = this;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotSupportedException();
        }

        public void Advise(object pUnkSink, out int pdwConnection)
        {
            pdwConnection = ++_lastCookie;
            _sinks.Add(pdwConnection, (IOrionEvent)pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            _sinks.Remove(dwCookie);
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = typeof(IOrionEvent).GUID;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            ppCPC = this;
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotSupportedException();
        }
    }
}
