using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Gardalor.OrionCOMPacket;

namespace Gardalor.OrionCOMBridge
{
    /// <summary>
    /// COM client of the peer's IOrionCore and the sink of its IOrionEvent connection point.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class OrionBridge : IOrionEvent
    {
        /// <summary>
        /// The peer's core is created by this ProgId on the host given to Connect.
        /// </summary>
        public const string CoreProgId = "Orion.Core";

        public static OrionBridge Instance;

        private IOrionCore _core;
        private IConnectionPoint _connectionPoint;
        private int _cookie;

        public OrionBridge()
        {
            OwnIPAddress = IPAddress.Loopback;
        }

        public OrionEventHandler OnDisconnectedHandler { get; set; }

        public OrionEventRecvHandler OnEventReceivedHandler { get; set; }

        /// <summary>
        /// The address that every sent datagram carries as its sender.
        /// </summary>
        public IPAddress OwnIPAddress { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Creates the peer's core on the host named by url (empty: this machine) and subscribes to
        /// its events; false when either fails.
        /// </summary>
        public bool Connect(string url)
        {
            try
            {
                _core = (IOrionCore)Microsoft.VisualBasic.Interaction.CreateObject(CoreProgId, url ?? string.Empty);
                Guid eventsId = typeof(IOrionEvent).GUID;
                ((IConnectionPointContainer)_core).FindConnectionPoint(ref eventsId, out _connectionPoint);
                _connectionPoint.Advise(this, out _cookie);
                IsConnected = true;
                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// When the peer does not take the datagram the bridge disconnects and reports it.
        /// </summary>
        public void Send(OrionDatagram datagram)
        {
            datagram.SourceAddress = OwnIPAddress;
            try
            {
                _core.NewEvent(datagram.ToBytes());
            }
            catch (Exception)
            {
                Disconnect();
                if (OnDisconnectedHandler != null)
                    OnDisconnectedHandler();
            }
        }

        public void Disconnect()
        {
            IsConnected = false;
            try
            {
                if (_connectionPoint != null)
                    _connectionPoint.Unadvise(_cookie);
            }
            catch (Exception)
            {
            }
            if (_core != null && Marshal.IsComObject(_core))
                Marshal.ReleaseComObject(_core);
            _connectionPoint = null;
            _core = null;
        }

        public void OnCommVideoCl(object Comm)
        {
            OrionDatagram datagram = OrionDatagram.FromBytes((byte[])Comm);
            if (OnEventReceivedHandler != null)
                OnEventReceivedHandler(datagram);
        }
    }
}
