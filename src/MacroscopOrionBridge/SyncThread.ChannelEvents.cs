/*
 * Handles an event of a host channel. Under the settings lock and then the camera-state lock, it
 * finds the linked Orion camera and updates that camera's connection state. It collects the
 * packets for Orion in one datagram. After both locks are released, a datagram with any packets is
 * queued as an EventToOrion for the sync thread to send.
 */
using System;
using Gardalor.Analysis.TrackerNS;
using Gardalor.OrionCOMPacket;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor.MacroscopOrionBridge
{
    public partial class SyncThread
    {
        /// <summary>
        /// Turns an event of a linked channel into packets for Orion: the camera's connection state
        /// and the detectors' alarms. Camera states are keyed by the channel's position in the
        /// settings lists; the first event of a channel creates its state.
        /// </summary>
        private void OnRealTimeChannelEvent(object sender, NewChannelEventEventArgs ea)
        {
            try
            {
                CoreEvent coreEvent = ea.ChEvent;
                OrionDatagram datagram = new OrionDatagram(OrionOpcode.ClientEvent);
                // All packets of one event carry the same local time, taken when the event is
                // handled, not a time read from the event.
                DateTime eventTime = DateTime.Now;
                // Settings first, camera states second: any other code taking both locks must use
                // this order or the two threads can deadlock.
                lock (Settings.Instance.MacroscopIds)
                {
                    lock (_orionCamerasStates)
                    {
                        // Example: with MacroscopIds [A, B] and OrionIds [-1, 7], an event of B
                        // gives idx 1 and camera 7, while an event of A or of an unlisted channel
                        // returns and sends nothing.
                        int idx = Settings.Instance.MacroscopIds.IndexOf(coreEvent.ChannelId);
                        if (idx == -1 || Settings.Instance.OrionIds[idx] == -1)
                            return;
                        int cameraId = Settings.Instance.OrionIds[idx];

                        OrionCameraState camState;
                        bool isNewState = !_orionCamerasStates.TryGetValue(idx, out camState);
                        if (isNewState)
                        {
                            camState = new OrionCameraState();
                            _orionCamerasStates.Add(idx, camState);
                        }

                        ChannelConnectionEvent connectionEvent = coreEvent.RawEvent as ChannelConnectionEvent;
                        // Every event that is not a disconnection, a connection event included,
                        // takes the else branch and marks the camera connected.
                        if (connectionEvent != null && !connectionEvent.IsConnected)
                        {
                            // The disconnection is sent once, when the camera was connected or is
                            // new.
                            if (camState.IsConnected || isNewState)
                            {
                                camState.IsConnected = false;
                                datagram.AddPacket(new OrionEventPacket(cameraId,
                                    OrionCameraEvent.OnCameraDisconnected, eventTime));
                            }
                        }
                        else
                        {
                            SetCameraStateToConnected(datagram, camState, cameraId, eventTime);
                            if (coreEvent.RawEvent is MotionDetectorEvent)
                            {
                                // While Orion has turned motion detection off for this camera,
                                // motion alarms are dropped, but the camera is still marked
                                // connected.
                                if (camState.Settings.IsMDEnabled)
                                    datagram.AddPacket(new OrionEventPacket(cameraId,
                                        OrionCameraEventCreator.CreateOrionMotionDetectorEvent(coreEvent), eventTime));
                            }
                            else if (coreEvent.RawEvent is TrackAlertSaveableEvent)
                            {
                                datagram.AddPacket(new OrionEventPacket(cameraId,
                                    OrionCameraEventCreator.CreateOrionTrackingEvent(coreEvent), eventTime));
                            }
                            else if (IsAbandonedObjectEvent(coreEvent))
                            {
                                datagram.AddPacket(new OrionEventPacket(cameraId,
                                    OrionCameraEventCreator.CreateOrionAbandonedObjectEvent(coreEvent), eventTime));
                            }
                        }
                    }
                }

                // A repeated disconnection or an event of an unhandled type may leave the datagram
                // empty, and then nothing is queued.
                if (datagram.Packets.Length > 0)
                    _eventsQueue.Enqueue(new EventToOrion(datagram));
            }
            catch (Exception e)
            {
                // A failure while handling one event is logged and not rethrown to the code that
                // raised the event.
                Log.Error(e, string.Empty);
            }
        }
    }
}
