/*
 * A dual COM interface with one callback that receives an untyped command object, plus delegates
 * for handlers that take an OrionDatagram or nothing.
 */
using System;
using System.Runtime.InteropServices;
using Gardalor.OrionCOMPacket;

namespace Gardalor.OrionCOMBridge
{
    [Guid("DD5CC8BA-B327-4293-92F2-BD89702FC0DE"),
    ComVisible(true),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IOrionEvent
    {
        [DispId(1)]
        void OnCommVideoCl(object Comm);
    }

    public delegate void OrionEventRecvHandler(OrionDatagram datagram);
    public delegate void OrionEventHandler();
}
