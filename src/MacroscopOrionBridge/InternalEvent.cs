using Gardalor.OrionCOMPacket;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// An item of the sync thread's queue: a datagram that came from Orion or that goes to it.
    /// </summary>
    public abstract class InternalEvent
    {
        protected InternalEvent(OrionDatagram datagram)
        {
            Datagram = datagram;
        }

        public OrionDatagram Datagram { get; private set; }
    }

    public class EventFromOrion : InternalEvent
    {
        public EventFromOrion(OrionDatagram datagram) : base(datagram)
        {
        }
    }

    public class EventToOrion : InternalEvent
    {
        public EventToOrion(OrionDatagram datagram) : base(datagram)
        {
        }
    }
}
