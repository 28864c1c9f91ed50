/*
 * Translates analysis core events into Orion camera event codes. Each public method picks the
 * start or the end code of its kind by whether the event's category is Alarm. The tracking method
 * also chooses the kind from the track alert's zone type.
 */
using CommonTools.Algorithms.Tracking;
using Gardalor.Analysis.TrackerNS;
using Gardalor.OrionCOMPacket;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor.MacroscopOrionBridge
{
    internal class OrionCameraEventCreator
    {
        #region PUBLIC METHODS

        public static OrionCameraEvent CreateOrionTrackingEvent(CoreEvent coreEvent)
        {
            // RawEvent must be a TrackAlertSaveableEvent, or the cast throws InvalidCastException.
            var trackAlertEvent = (TrackAlertSaveableEvent)coreEvent.RawEvent;
            var isAlarm = IsEventAlarm(coreEvent);
            OrionCameraEvent orionTrackingEvent;
            switch (trackAlertEvent.AlertType)
            { 
                case AlertZoneType.OpenRoadPath:
                    orionTrackingEvent = isAlarm ? OrionCameraEvent.oneOpenPathStart : OrionCameraEvent.oneOpenPathEnd;
                    break;
                case AlertZoneType.ReverseRoadPath:
                    orionTrackingEvent = isAlarm ? OrionCameraEvent.oneReversePathStart : OrionCameraEvent.oneReversePathEnd;
                    break;
                case AlertZoneType.AnomalousBehaviour:
                    orionTrackingEvent = isAlarm ? OrionCameraEvent.oneAnomalousBehaviourStart : OrionCameraEvent.oneAnomalousBehaviourEnd;
                    break;
                // Any other alert type throws instead of mapping to a code, so callers get no
                // fallback event.
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("Unsupported alert type of track alert event: " + trackAlertEvent.AlertType);
            }
            return orionTrackingEvent;
        }

        public static OrionCameraEvent CreateOrionAbandonedObjectEvent(CoreEvent coreEvent)
        {
            return IsEventAlarm(coreEvent)
                ? OrionCameraEvent.oneAbandonedObjectStart
                : OrionCameraEvent.oneAbandonedObjectEnd;
        }

        public static OrionCameraEvent CreateOrionMotionDetectorEvent(CoreEvent coreEvent)
        {
            return IsEventAlarm(coreEvent)
                ? OrionCameraEvent.OnMDetectorAlarmBegin
                : OrionCameraEvent.OnMDetectorAlarmEnd;
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Every category other than Alarm counts as an end; for example, a non-alarm
        /// abandoned-object event yields oneAbandonedObjectEnd.
        /// </summary>
        private static bool IsEventAlarm(CoreEvent coreEvent)
        {
            return coreEvent.EventCategory == EventCategories.Alarm;
        }
        #endregion
    }
}
