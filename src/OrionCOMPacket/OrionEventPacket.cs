using System;

namespace Gardalor.OrionCOMPacket
{
    /// <summary>
    /// One camera event of a datagram. In a PTZ command the first packet carries the preset number
    /// in CameraID.
    /// </summary>
    public class OrionEventPacket
    {
        public OrionEventPacket(int cameraId, OrionCameraEvent eventType, DateTime eventTime)
        {
            CameraID = cameraId;
            EventType = eventType;
            EventTime = eventTime;
        }

        public int CameraID { get; private set; }

        public OrionCameraEvent EventType { get; private set; }

        public DateTime EventTime { get; private set; }
    }
}
