// Stand-in for the video surveillance host's real-time SDK (channels, their events and commands,
// the tracker's and the detectors' events): the host and its cameras cannot be had here. A channel
// hands the events generated on it to its attached queues; every other command goes to the server,
// which is not here: it is only announced through CommandSent.
using System;
using System.Collections.Generic;
using System.Threading;
using CommonTools.Algorithms.Tracking;

namespace Gardalor.RealTimeFrameProviding
{
    public interface IRtChannelsProvider
    {
        bool IsRealTimeCameraChannelExist(Guid channelId);
        RealTimeCameraChannel GetRealTimeCameraChannel(Guid channelId);
        IEnumerable<RealTimeCameraChannel> GetAllRealTimeCameraChannels();
    }

    public interface IRealTimeSystemEventsChannel
    {
        void SubscribeEvents(Guid subscriberId, SystemEventsSubscriber subscriber);
        void UnsubscribeEvents(Guid subscriberId);
    }

    public delegate void NewChannelEventEventHandler(object sender, NewChannelEventEventArgs ea);

    public class NewChannelEventEventArgs : EventArgs
    {
        public NewChannelEventEventArgs(CoreEvent chEvent)
        {
            ChEvent = chEvent;
        }

        public CoreEvent ChEvent { get; private set; }
    }

    public class SystemEventsSubscriber
    {
        public SystemEventsSubscriber(SelectedItems<Guid> eventTypes, NewChannelEventEventHandler handler)
        {
        }
    }

    public enum EventCategories
    {
        Info,
        Alarm
    }

    public class CoreEvent
    {
        public CoreEvent(Guid channelId, object rawEvent, EventCategories eventCategory)
        {
            ChannelId = channelId;
            RawEvent = rawEvent;
            EventCategory = eventCategory;
        }

        public Guid ChannelId { get; private set; }

        public object RawEvent { get; private set; }

        public EventCategories EventCategory { get; private set; }
    }

    public static class CoreEventExtension
    {
        /// <summary>
        /// A system event belongs to no channel.
        /// </summary>
        public static bool IsSystemEvent(this CoreEvent coreEvent)
        {
            return coreEvent.ChannelId == Guid.Empty;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EventSourceAttribute : Attribute
    {
        public EventSourceAttribute(string sourceId)
        {
            SourceId = new Guid(sourceId);
        }

        public Guid SourceId { get; private set; }
    }

    public class CmnConfigChangedEvent
    {
    }

    /// <summary>
    /// A channel's camera connected or lost.
    /// </summary>
    public class ChannelConnectionEvent
    {
        public ChannelConnectionEvent(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; private set; }
    }

    /// <summary>
    /// The motion detector's alarm: it begins with the Alarm category and ends with any other.
    /// </summary>
    public class MotionDetectorEvent
    {
    }

    public abstract class ChannelCommand
    {
    }

    public class GenerateEventCommand : ChannelCommand
    {
        public GenerateEventCommand(CoreEvent coreEvent)
        {
            CoreEvent = coreEvent;
        }

        public CoreEvent CoreEvent { get; private set; }
    }

    /// <summary>
    /// Switches manual recording on for the given time, or off.
    /// </summary>
    public class ManualRecordCommand : ChannelCommand
    {
        public ManualRecordCommand(bool isOn, int recordTimeMs)
        {
            IsOn = isOn;
            RecordTimeMs = recordTimeMs;
        }

        public bool IsOn { get; private set; }

        public int RecordTimeMs { get; private set; }
    }

    public class GoToPresetCommand : ChannelCommand
    {
        public GoToPresetCommand(int presetId)
        {
            PresetId = presetId;
        }

        public int PresetId { get; private set; }
    }

    /// <summary>
    /// Hands each event to the given handler in the given synchronization context. The stand-in
    /// keeps no events of its own and ignores the options.
    /// </summary>
    public class ChannelEventQueue
    {
        private SynchronizationContext _context;
        private NewChannelEventEventHandler _handler;

        public ChannelEventQueue(int capacity, bool dropOldest)
        {
        }

        public void SetNotifyData(SynchronizationContext context, NewChannelEventEventHandler handler, bool notifyOnce)
        {
            _context = context;
            _handler = handler;
        }

        public void Enqueue(CoreEvent coreEvent)
        {
            _context.Post(state => _handler(this, new NewChannelEventEventArgs(coreEvent)), null);
        }
    }

    public class ChannelEventReceiver
    {
        internal readonly Dictionary<Guid, ChannelEventQueue> Queues = new Dictionary<Guid, ChannelEventQueue>();

        /// <summary>
        /// True while any queue receives the channel's events.
        /// </summary>
        public bool Active
        {
            get { lock (Queues) return Queues.Count != 0; }
        }
    }

    public class RealTimeCameraChannel
    {
        /// <summary>
        /// Raised for every command that goes to the server.
        /// </summary>
        public static event Action<Guid, ChannelCommand> CommandSent;

        /// <param name="eventsOnly">true: the channel carries events and no video.</param>
        public RealTimeCameraChannel(Guid channelId, string name, bool eventsOnly)
        {
            ChannelId = channelId;
            Name = name;
            EventReceiver = new ChannelEventReceiver();
        }

        public Guid ChannelId { get; private set; }

        public string Name { get; private set; }

        public ChannelEventReceiver EventReceiver { get; private set; }

        /// <summary>
        /// The queue gets the channel's state first: the stand-in's channels are connected.
        /// </summary>
        public void AttachEventQueue(Guid receiverId, ChannelEventQueue queue)
        {
            lock (EventReceiver.Queues)
                EventReceiver.Queues[receiverId] = queue;
            queue.Enqueue(new CoreEvent(ChannelId, new ChannelConnectionEvent(true), EventCategories.Info));
        }

        public void DetachEventQueue(Guid receiverId)
        {
            lock (EventReceiver.Queues)
                EventReceiver.Queues.Remove(receiverId);
        }

        public bool ExecCommand(ChannelCommand command, bool waitForResult)
        {
            GenerateEventCommand generateEvent = command as GenerateEventCommand;
            if (generateEvent == null)
            {
                Action<Guid, ChannelCommand> handler = CommandSent;
                if (handler != null)
                    handler(ChannelId, command);
                return true;
            }
            List<ChannelEventQueue> queues;
            lock (EventReceiver.Queues)
                queues = new List<ChannelEventQueue>(EventReceiver.Queues.Values);
            foreach (ChannelEventQueue queue in queues)
                queue.Enqueue(generateEvent.CoreEvent);
            return true;
        }
    }
}

namespace Gardalor.Analysis.TrackerNS
{
    public class TrackAlertSaveableEvent
    {
        public AlertZoneType AlertType { get; set; }
    }
}

namespace CommonTools.Algorithms.Tracking
{
    public enum AlertZoneType
    {
        OpenRoadPath,
        ReverseRoadPath,
        AnomalousBehaviour,
        Loitering
    }
}
