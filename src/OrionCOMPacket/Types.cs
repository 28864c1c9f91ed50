/*
 * Integer codes for packet opcodes, parameter value types and camera events. Each member has an
 * explicit value, so reordering members leaves the numbers unchanged, while editing a number
 * changes which member an incoming integer maps to. An integer with no member still casts to the
 * enum without error.
 */
namespace Gardalor.OrionCOMPacket
{
    public enum OrionOpcode : int
    {
        ClientEvent = 0,
        ClientInfoQuery = 1,
        CmdExecConfirm = 2,
        ClientInfoResponse = 3,
        MonitorCmd = 4,
        CameraCmd = 5,
        /// <summary>
        /// Opcode numbers skip 6, 8 and 9, so these members don't form a dense range starting at 0.
        /// </summary>
        CmdExecError = 7,
        ServerIsClosing = 10,
        ClientIsClosing = 11,
        CameraStateQuery = 12,
        CameraStateResponse = 13,
    }

    public enum OrionParamType : int
    {
        /// <summary>
        /// Five parameter value kinds, numbered densely from 0 to 4.
        /// </summary>
        cInt = 0,
        cFloat = 1,
        cLongInt = 2,
        cDateTime = 3,
        cShortStr = 4,
    }

    public enum OrionCameraEvent : int
    {
        OnCameraConnected               = 1200,
        OnCameraDisconnected            = 1201,
        OnMDetectorAlarmBegin           = 1202,
        OnMDetectorAlarmEnd             = 1203,
        EnableMDetector                 = 1204,
        DisableMDetector                = 1205,
        OnCameraRecordBegin             = 1206,
        OnCameraRecordEnd               = 1207,
        /// <summary>
        /// Camera event values jump from 1207 to 1217 and from 1220 to 1230, and numbers in those
        /// gaps have no member.
        /// </summary>
        OnCameraConnectionLost          = 1217,
        OnPTZCommand                    = 1220,
        OnShowMonitor                   = 1230,
        OnHideMonitor                   = 1231,
        OnClientConnected               = 1250,
        OnClientDisconnected            = 1251,

        /// <summary>
        /// These detector codes, 1232 to 1239, are declared after 1250 and 1251 but fall
        /// numerically between OnHideMonitor and oneOpenPathStart, so sorting by value differs from
        /// source order.
        /// </summary>
        LineIntersectionDetected        = 1232,
        AbandonedObjectDetected         = 1233,
        LineIntersectionDetectorAlarm   = 1234,
        AbandonedObjectDetectorAlarm    = 1235,
        MovingInZoneDetected            = 1236,
        LongStayInZoneDetected          = 1237,
        MovingInZoneDetectorAlarm       = 1238,
        LongStayInZoneDetectorAlarm     = 1239,

        oneOpenPathStart                = 1240,
        oneOpenPathEnd                  = 1241,
        oneReversePathStart             = 1242,
        oneReversePathEnd               = 1243,
        oneAnomalousBehaviourStart      = 1244,
        oneAnomalousBehaviourEnd        = 1245,
        oneAbandonedObjectStart         = 1246,
        oneAbandonedObjectEnd           = 1247
    }
}
