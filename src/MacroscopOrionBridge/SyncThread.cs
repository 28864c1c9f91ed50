/*
 * Runs a background sync thread, alongside WPF monitor windows, that pairs video channels listed
 * in Settings.Instance.MacroscopIds with the camera numbers at the same index in
 * Settings.Instance.OrionIds, where -1 means unlinked. SyncThreadFunc loads the server
 * configuration, reconciles those parallel lists, creates and attaches real-time channels for the
 * linked entries, and waits for a link before connecting through OrionBridge. It then drains
 * _eventsQueue: datagrams arriving from OrionBridge are answered by opcode, and queued outgoing
 * datagrams are forwarded once the peer has announced itself. Monitor windows are created, hidden
 * and closed asynchronously on the application dispatcher and placed by GetNextMonitorPosition.
 * Start, Stop, Restart and Detach manage the thread's lifetime and clear the shared channel,
 * camera-state and queue state between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Gardalor.MacroscopOrionBridge
{
    public partial class SyncThread : IService, IClientCore,
        RealTimeFrameProviding.IRtChannelsProvider
    {
        /// <summary>
        /// Supplies the common configuration snapshot compared in OnMacroscopConfigChanged, takes
        /// OnConfigChangedCritical calls, and raises the ConfigOnServerChangedCritical event that
        /// the sync thread subscribes to after its first configuration load.
        /// </summary>
        private readonly Gardalor.Config.ICommonConfigController _commonConfigController;

        /// <summary>
        /// Used only to build each VideoViewForm, together with the channel and multi-server
        /// readers and the archive intervals provider below.
        /// </summary>
        private readonly IArchiveFramesReceiverFabric        _archiveFramesReceiverFabric;
        private readonly IArchiveIntervalsProvider _archiveIntervalsProvider;

        /// <summary>
        /// Identifies this instance when it attaches _channelsEventQueue to a real-time channel, so
        /// DetachEventQueue removes only this instance's attachment and leaves other subscribers in
        /// place.
        /// </summary>
        private readonly Guid _syncThreadId = Guid.NewGuid();

        /// <summary>
        /// Single queue consumed by the sync loop: OnPacketFromOrion adds incoming EventFromOrion
        /// items and OnConnectorIsChanged adds outgoing EventToOrion items, so every send and reply
        /// is made from the sync thread. Detach clears it between runs.
        /// </summary>
        private readonly DataQueue<InternalEvent> _eventsQueue = new DataQueue<InternalEvent>(256, false, false);

        /// <summary>
        /// Open monitor windows by channel id, locked on the dictionary object itself.
        /// GetNextMonitorPosition takes the second-to-last entry of its enumeration as the
        /// previously placed window, so it relies on the newest window enumerating last.
        /// </summary>
        private Dictionary<Guid, VideoViewForm> _activeMonitors = new Dictionary<Guid, VideoViewForm>();

        private readonly Gardalor.Config.IChannelsConfigReader     _channelsConfigReader;
        private readonly Gardalor.Config.IMultiServerConfigReader  _multiServerConfigReader;
        private readonly IFrameDecodingService _frameDecodingService;

        /// <summary>
        /// Keyed by the position of a channel in the Settings id lists, not by its camera number,
        /// so lookups first turn a camera number into an index with OrionIds.IndexOf. The startup
        /// wait compares its count with the number of linked channels created.
        /// </summary>
        private readonly Dictionary<int, OrionCameraState>                            _orionCamerasStates =
            new Dictionary<int, OrionCameraState>();
        /// <summary>
        /// Real-time channels that this instance attaches to push their events into this queue; the
        /// constructor routes its notifications to OnRealTimeChannelEvent on the synchronization
        /// context of _context.
        /// </summary>
        private readonly RealTimeFrameProviding.ChannelEventQueue _channelsEventQueue =
            new RealTimeFrameProviding.ChannelEventQueue(8192, false);

        /// <summary>
        /// Real-time channels by channel id. The sync loop fills it for linked entries,
        /// OnConnectorIsChanged and CreateAndShowMonitor add to it, CheckAndRemoveRTChannels prunes
        /// unlinked entries, and Detach empties it.
        /// </summary>
        private Dictionary<Guid, RealTimeFrameProviding.RealTimeCameraChannel> _channelsList =
            new Dictionary<Guid, RealTimeFrameProviding.RealTimeCameraChannel>();

        /// <summary>
        /// Static, so each constructed instance overwrites the value shared by all instances.
        /// </summary>
        private static IConnectionServersUrlsStorage _connectionServersUrlsStorage;

        /// <summary>
        /// Set true only after a ClientInfoQuery has been answered, and reset by Detach and on
        /// ServerIsClosing; while false, dequeued EventToOrion items are discarded instead of sent.
        /// Volatile because it is written both on the sync thread and from Detach, which can run on
        /// the dispatcher thread through Stop.
        /// </summary>
        private volatile bool _orionIsReadyToGetDatagrams;

        private readonly IClientRealTimeSystemEventsChannel _clientRealTimeSystemEventsChannel;

        /// <summary>
        /// Horizontal and vertical start, in pixels, of the current row block in tiled placement;
        /// it grows by 39 when the screen is full and shrinks by 39, never below 0, when a window
        /// whose Top is a multiple of it is hidden or closed.
        /// </summary>
        private int _monitorPositionOffset;

        /// <summary>
        /// Null when no sync thread is running; Start replaces it and Stop interrupts it and sets
        /// it back to null.
        /// </summary>
        private Util.ThreadWrapper _syncThread;

        /// <summary>
        /// Created and started in the constructor so that its synchronization context exists before
        /// _channelsEventQueue is told to notify on it.
        /// </summary>
        private readonly IExecutionContext _context;

        /// <summary>
        /// Configuration snapshot taken in OnConfigurationReceived; OnMacroscopConfigChanged
        /// compares the current configuration's Id and RevId with it to decide on a restart.
        /// </summary>
        private Gardalor.Config.CommonConfig _cmnConf;

        /// <summary>
        /// Wires the collaborators, registers the instance with ClientCoreRegistry and starts the
        /// execution context before routing channel events and config-change system events to their
        /// handlers. It does not start the sync thread; Start does that.
        /// </summary>
        public SyncThread(
            Gardalor.Config.ICommonConfigController commonConfigController,
            IArchiveFramesReceiverFabric archiveFramesReceiverFabric,
            Gardalor.Config.IChannelsConfigReader channelsConfigReader,
            Gardalor.Config.IMultiServerConfigReader multiServerConfigReader,
            IConnectionServersUrlsStorage connectionServersUrlsStorage,
            IArchiveIntervalsProvider archiveIntervalsProvider)
        {
            _commonConfigController = commonConfigController;
            _archiveFramesReceiverFabric = archiveFramesReceiverFabric;
            _archiveIntervalsProvider = archiveIntervalsProvider;
            _channelsConfigReader = channelsConfigReader;
            _multiServerConfigReader = multiServerConfigReader;
            _connectionServersUrlsStorage = connectionServersUrlsStorage;
            // The system events channel is built over the same URL storage just stored in the
            // static field.
            _clientRealTimeSystemEventsChannel = new ClientRealTimeSystemEventsChannel(_connectionServersUrlsStorage);
            _monitorPositionOffset = 0;
            ClientCoreRegistry.Register(this);
            _context = ExecutionContextServices.GetInstance().GetContextFactory().CreateContext();
            _context.Start();
            // Channel events are delivered through the execution context's synchronization context
            // rather than on the thread that enqueues them.
            _channelsEventQueue.SetNotifyData(
                _context.GetSynchronizationContext(), OnRealTimeChannelEvent, false);
            // A fixed subscriber id: unsubscribing it first means that constructing another
            // instance replaces the earlier subscription instead of adding a second one under the
            // same id.
            Guid systemEventsChannelSubscriberId = new Guid("{606DD64D-1F2E-4845-835E-E60F9F5BF796}");
            RealTimeSystemEventsChannel.UnsubscribeEvents(systemEventsChannelSubscriberId);
            // The selector admits only the GUID of CmnConfigChangedEvent, and the handler checks
            // the raw event type again before acting.
            RealTimeSystemEventsChannel.SubscribeEvents(systemEventsChannelSubscriberId,
                new RealTimeFrameProviding.SystemEventsSubscriber(
                    SelectedItems<Guid>.CreateSelective(
                        typeof(RealTimeFrameProviding.CmnConfigChangedEvent).GUID),
                    CmnConfigChangeEventHandler));
        }

        #region IRtChannelsProvider Members

        public event Action<Guid> RtChannelAdded;
        public event Action<Guid> RtChannelRemoving;
        public event Action<Guid> RtChannelRemoved;
        public event Action<Guid> RtChannelStoped;
        public event Action<Guid> RtChannelStarted;

        /// <summary>
        /// Passes a configuration change announced on the system events channel to the config
        /// controller as a critical change; any other raw event type is ignored.
        /// </summary>
        private void CmnConfigChangeEventHandler(object sender, RealTimeFrameProviding.NewChannelEventEventArgs ea)
        {
            if (ea.ChEvent.RawEvent is RealTimeFrameProviding.CmnConfigChangedEvent)
            {
                _commonConfigController.OnConfigChangedCritical();
            }
        }
        #endregion

        /// <summary>
        /// The setter replaces the dictionary object; the monitor methods lock whatever object the
        /// field holds at that moment, so a replaced dictionary is no longer covered by locks taken
        /// on the old one.
        /// </summary>
        public Dictionary<Guid, VideoViewForm> ActiveMonitors
        {
            get { return _activeMonitors; }
            set { _activeMonitors = value; }
        }

        /// <summary>
        /// GetNextMonitorPosition and CreateAndShowMonitor reach monitor and channel state through
        /// this static reference, so it has to point at the running instance for them to see the
        /// same dictionaries as the sync thread.
        /// </summary>
        public static SyncThread Instance;

        #region OrionBridge events

        /// <summary>
        /// Handler given to OrionBridge for a lost connection; Restart queues Stop and Start on the
        /// dispatcher, so this returns without waiting for the sync thread.
        /// </summary>
        private void OnOrionDisconnected()
        {
            Log.Info("Connecting with Orion");
            Restart();
        }

        /// <summary>
        /// Handler given to OrionBridge for incoming datagrams; it only logs and queues the
        /// datagram, and SyncThreadFunc handles it on the sync thread.
        /// </summary>
        private void OnPacketFromOrion(Gardalor.OrionCOMPacket.OrionDatagram datagram)
        {
            Log.Info("Received a datagram from Orion: " + datagram.Opcode);
            _eventsQueue.Enqueue(new EventFromOrion(datagram));
        }

        #endregion

        /// <summary>
        /// Queues the work on the dispatcher and returns at once. A visible window for the channel
        /// is restored, given the requested Topmost value and activated; a hidden one is dropped
        /// and recreated. A new window gets its own real-time channel created with false, while
        /// _channelsList is given a separate channel created with true if it has none for that id
        /// yet.
        /// </summary>
        public void CreateAndShowMonitor(Guid channelId, bool topmost)
        {
            CallbackDelegate action = delegate
            {
                try
                {
                    lock (_activeMonitors)
                    {
                        if (_activeMonitors.ContainsKey(channelId))
                        {
                            VideoViewForm vvf = _activeMonitors[channelId];
                            // A window still in the dictionary but not visible has been closed or
                            // hidden, so it is removed and a fresh form is built below.
                            if (vvf.IsVisible)
                            {
                                vvf.WindowState = WindowState.Normal;
                                vvf.Topmost =  topmost;
                                vvf.Activate();
                                return;
                            }
                            _activeMonitors.Remove(channelId);
                        }

                        VideoViewForm videoViewForm = new VideoViewForm(
                            _archiveFramesReceiverFabric,
                            _channelsConfigReader,
                            _multiServerConfigReader,
                            _archiveIntervalsProvider);

                        // The new window is added before its position is computed, because
                        // GetNextMonitorPosition treats a count of 1 as this window alone and
                        // takes the entry at Count - 2 as the previous window.
                        _activeMonitors.Add(channelId, videoViewForm);
                        Point position = GetNextMonitorPosition(videoViewForm.Width, videoViewForm.Height);
                        videoViewForm.Left = position.X;
                        videoViewForm.Top = position.Y;

                        // Locks are taken in the order _activeMonitors then _channelsList, the
                        // same order OnMonitorClosed uses through CheckAndRemoveRTChannels.
                        lock (_channelsList)
                        {
                            if (!_channelsList.ContainsKey(channelId))
                            {
                                RealTimeFrameProviding.RealTimeCameraChannel orionOnlyChannel = MacroscopBridge
                                    .Instance.CreateRealTimeCameraChannel(channelId, true);
                                // Adds through Instance.ChannelsList, which is _channelsList only
                                // while Instance is this object.
                                Instance.ChannelsList.Add(channelId, orionOnlyChannel);
                            }
                        }

                        // The form gets its own channel instance, distinct from the one held in
                        // _channelsList; GetClientRealTimeCameraChannel returns this one while the
                        // window is open.
                        RealTimeFrameProviding.RealTimeCameraChannel savedRtChannel = MacroscopBridge
                            .Instance.CreateRealTimeCameraChannel(channelId, false);
                        videoViewForm.SetRtChannel(savedRtChannel);
                        videoViewForm.Topmost = topmost;
                        videoViewForm.Show();
                    }
                }
                catch (Exception e)
                {
                    // Any failure while building or showing the window is logged and the
                    // dispatcher callback ends normally.
                    Log.Error(e, string.Empty);
                }
            };
            // Runs at the plugin's default dispatcher priority, so the window appears after any
            // dispatcher work already queued ahead of it.
            Application.Current.Dispatcher.BeginInvoke(action, SDKCommon.DefaultPluginDispatcherPriority);
        }
        
        /// <summary>
        /// Closes the window for the channel on the dispatcher, or does nothing if none is open.
        /// Unlike OnMonitorClosed it does not prune _channelsList.
        /// </summary>
        public void HideMonitor(Guid channelId)
        {
            CallbackDelegate action = delegate
            {
                try
                {
                    lock (_activeMonitors)
                    {
                        VideoViewForm vw;
                        if (!_activeMonitors.TryGetValue(channelId, out vw))
                            return;
                        // Gives back one tiled step when the closing window sits on a multiple of
                        // the offset. Example: offset 78 and Top 78 leave a remainder of 0, so the
                        // offset drops to 39; Top 100 leaves 22 and the offset stays. With the
                        // offset at 0 the double remainder is NaN, so the test fails and nothing
                        // changes.
                        if (vw.Top%_monitorPositionOffset == 0)
                        {
                            _monitorPositionOffset -= 39;
                            if (_monitorPositionOffset < 0)
                                _monitorPositionOffset = 0;
                        }
                        vw.Close();
                        _activeMonitors.Remove(channelId);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, string.Empty);
                }
            };
            Application.Current.Dispatcher.BeginInvoke(action, SDKCommon.DefaultPluginDispatcherPriority);
        }

        /// <summary>
        /// Dispatcher callback for a window that has closed: it applies the same offset rule as
        /// HideMonitor, forgets the window and then drops real-time channels whose Settings entry
        /// is no longer linked.
        /// </summary>
        public void OnMonitorClosed(Guid channelId)
        {
            CallbackDelegate action = delegate
            {
                try
                {
                    lock (_activeMonitors)
                    {
                        if (!_activeMonitors.ContainsKey(channelId)) return;
                        VideoViewForm videoViewForm = _activeMonitors[channelId];
                        if (videoViewForm.Top%_monitorPositionOffset == 0)
                        {
                            _monitorPositionOffset -= 39;
                            if (_monitorPositionOffset < 0)
                                _monitorPositionOffset = 0;
                        }

                        _activeMonitors.Remove(channelId);
                        // Called with _activeMonitors still locked, so it nests the _channelsList
                        // lock inside it; any exception, such as a channel id missing from the
                        // Settings lists, is logged by the catch below.
                        CheckAndRemoveRTChannels();
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, string.Empty);
                }
            };
            Application.Current.Dispatcher.BeginInvoke(action, SDKCommon.DefaultPluginDispatcherPriority);
        }

        /// <summary>
        /// Handler for ConfigOnServerChangedCritical, subscribed only after OnConfigurationReceived
        /// has stored _cmnConf. A real change causes a full Stop and Start on the dispatcher.
        /// </summary>
        private void OnMacroscopConfigChanged()
        {
            Gardalor.Config.CommonConfig cnf = _commonConfigController.GetCommonConfig();
            // A restart happens when the configuration id or the revision id differs from the ones
            // stored when the configuration was received.
            if (cnf.Id == _cmnConf.Id && cnf.RevId == _cmnConf.RevId) return;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Kostyl.SetSyncThreadStatus(SyncThreadStatus.ConfigurationChanged);
                Log.Info("Macroscop configuration has changed, global restart ...");
                // This pause runs inside the dispatcher callback, so the dispatcher thread is held
                // for about a second before the restart.
                Util.ThreadUtils.SleepSmart(1000);
                // ShowCurrentStatus is turned off around Stop and Start and turned back on
                // afterwards.
                Kostyl.ShowCurrentStatus = false;
                Stop();
                Start();
                Kostyl.ShowCurrentStatus = true;
            }), SDKCommon.DefaultPluginDispatcherPriority);
        }

        /// <summary>
        /// Runs once per sync run after the configuration has loaded: it stores the snapshot, logs
        /// in, restricts the user's group rights and reconciles the Settings id lists with the
        /// configured channels. Failures are logged and the sync thread carries on.
        /// </summary>
        private void OnConfigurationReceived()
        {
            try
            {
                int port;
                // An empty or non-numeric ServerPort setting falls back to port 8080.
                if (!Int32.TryParse(Settings.Instance.ServerPort, out port))
                    port = 8080;

                this._cmnConf = ClientContext.ClientCmnConfig;

                UserSession.Login(
                    new ServerAuthInfo(Settings.Instance.ServerIP, port, Settings.Instance.UserName,
                        Settings.Instance.UserPasswordHash, UserType.User));
                UserSession.CurrentUser.Group.CanChangeChannelMode = false;
                UserSession.CurrentUser.Group.CanManageRec = false;

                // MacroscopIds serves as the lock for both parallel id lists throughout this
                // class.
                lock (Settings.Instance.MacroscopIds)
                {
                    bool isSettingsChanged = false;
                    // The index advances only when nothing is removed, because RemoveAt shifts the
                    // next entry into slot i. Example: [A, B, C] with B disabled removes index 1
                    // from both lists, and C, now at index 1, is checked next.
                    for (int i = 0; i < Settings.Instance.MacroscopIds.Count; )
                    {
                        Guid id = Settings.Instance.MacroscopIds[i];
                        Gardalor.Config.SecChannel secChannel = ClientContext.ClientCmnConfig.ChannelsConfig.GetChannel(id);
                        if (secChannel == null || secChannel.IsDisabled)
                        {
                            // Both lists lose the same index so each MacroscopIds entry keeps its
                            // camera number in OrionIds.
                            Settings.Instance.OrionIds.RemoveAt(i);
                            Settings.Instance.MacroscopIds.RemoveAt(i);
                            isSettingsChanged = true;
                        }
                        else
                            i++;
                    }

                    // Enabled channels not listed yet are appended with camera number -1, that is
                    // unlinked, and stay so until a link is set.
                    foreach (Gardalor.Config.SecChannel secChannel in ClientContext.ClientCmnConfig.ChannelsConfig.SecChannels)
                    {
                        if (Settings.Instance.MacroscopIds.IndexOf(secChannel.Id) == -1 && !secChannel.IsDisabled)
                        {
                            Settings.Instance.MacroscopIds.Add(secChannel.Id);
                            Settings.Instance.OrionIds.Add(-1);
                            isSettingsChanged = true;
                        }
                    }

                    // Settings are written only when an entry was removed or added.
                    if (isSettingsChanged)
                    {
                        Log.Info("It is necessary to save the settings ...");
                        Settings.Instance.SaveSettings();
                        Log.Info("ok");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, string.Empty);
            }
        }

        /// <summary>
        /// Waits until the COM bridge with Orion is connected
        /// </summary>
        private void WaitConnectionWithOrion()
        {
            Log.Info("Establishing a COM-bridge with Orion ...");
            Kostyl.SetSyncThreadStatus(SyncThreadStatus.ConnectingToOrion);
            while (!Gardalor.OrionCOMBridge.OrionBridge.Instance.Connect(Settings.Instance.OrionServerUrl))
                Util.ThreadUtils.SleepSmart(1000);
            Log.Info("OK");
        }

        /// <summary>
        /// Picks the local address to report to the peer: an explicit IpAddress setting wins,
        /// Loopback is used when OrionConnectLocal is off, and otherwise the host address sharing
        /// the longest leading run of bytes with orionIp. Any exception ends in Loopback.
        /// </summary>
        private System.Net.IPAddress CalcBestIPAddress(System.Net.IPAddress orionIp)
        {
            try
            {
                System.Net.IPAddress ownIp;
                if (!string.IsNullOrEmpty(Settings.Instance.IpAddress) &&
                    System.Net.IPAddress.TryParse(Settings.Instance.IpAddress, out ownIp))
                {
                    return ownIp;
                }

                if (!Settings.Instance.OrionConnectLocal)
                    return System.Net.IPAddress.Loopback;

                System.Net.IPAddress[] addresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                // Loopback is appended as the last candidate and is also the starting best, so it
                // is returned when no candidate matches even the first byte.
                System.Net.IPAddress[] checkedAddresses = new System.Net.IPAddress[addresses.Length + 1];
                Array.Copy(addresses, checkedAddresses, addresses.Length);
                int idx = addresses.Length;

                checkedAddresses[idx] = System.Net.IPAddress.Loopback;

                byte[] orionIpBytes = orionIp.GetAddressBytes();
                int bestIndex = idx;
                int bestMatch = 0;
                for (int i = 0; i < checkedAddresses.Length; i++)
                {
                    int match = 0;
                    byte[] checkedIpBytes = checkedAddresses[i].GetAddressBytes();
                    // Counts equal leading bytes up to the length of orionIp; a candidate with
                    // fewer address bytes than orionIp makes this comparison throw, which ends in
                    // the Loopback return below.
                    for (; match < orionIpBytes.Length; match++)
                        if (checkedIpBytes[match] != orionIpBytes[match])
                            break;

                    if (match > bestMatch)
                    {
                        bestIndex = i;
                        bestMatch = match;
                    }
                }

                return checkedAddresses[bestIndex];
            }
            catch (Exception)
            {
            }

            return System.Net.IPAddress.Loopback;
        }
        
        #region start_stop
        /// <summary>
        /// Body of the sync thread, with phases in a fixed order: reset, load configuration,
        /// reconcile settings, create linked channels, wait for camera states, wait for a link,
        /// connect through OrionBridge, then serve events until canceled. An interrupt ends it
        /// quietly, an abort is logged, and any other exception queues a Restart.
        /// </summary>
        private void SyncThreadFunc(Util.ThreadArgs threadArgs)
        {
            try
            {
                // Clears leftovers of a previous run so that channel, state and queue contents
                // start empty.
                Detach();
                Kostyl.SetSyncThreadStatus(SyncThreadStatus.GettingConfiguration);
                Log.Info("Receiving configuration ...");
                // Retries every 500 ms until the server configuration loads or the thread is
                // canceled.
                while (threadArgs.IsNotCanceled)
                {
                    if (MacroscopBridge.Instance.GetConfigFromServer())
                        break;
                    Util.ThreadUtils.SleepSmart(500);
                }
                OnConfigurationReceived();
                // Subscribed only after _cmnConf has been set, so OnMacroscopConfigChanged always
                // has a snapshot to compare with; Stop removes the subscription.
                _commonConfigController.ConfigOnServerChangedCritical += OnMacroscopConfigChanged;
                Log.Info("OK");
                Log.Info("Receiving info channels ...");
                ClientContext.CreateWcfClient(AuthInfo.CreateFromStrings(Settings.Instance.UserName, Settings.Instance.UserPasswordHash));
                Log.Info("OK");
                Log.Info("Creating real-time channels ...");
                List<Guid> errorChannels = new List<Guid>();
                int orionStateCount = 0;
                // Only linked entries, those whose camera number is not -1, get a real-time
                // channel here; orionStateCount counts the channels actually created and is the
                // target of the state wait below.
                for (int i = 0; i < Settings.Instance.MacroscopIds.Count; i++)
                {
                    try
                    {
                        Guid id = Settings.Instance.MacroscopIds[i];
                        int orionId = Settings.Instance.OrionIds[i];
                        if (orionId == -1) continue;
                        RealTimeFrameProviding.RealTimeCameraChannel rtChannel = MacroscopBridge
                            .Instance.CreateRealTimeCameraChannel(id, true);
                        if (rtChannel == null)
                        {
                            // Failed channels are only collected here and removed from Settings
                            // after the loop, because removing them inside it would shift the
                            // indexes being iterated.
                            errorChannels.Add(id);
                            continue;
                        }
                        orionStateCount++;
                        _channelsList.Add(rtChannel.ChannelId, rtChannel);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, string.Empty);
                    }
                }

                if (errorChannels.Count != 0)
                {
                    Log.Info("Обнаружен список каналов для удаления. Выполняем удаление...");
                    foreach (Guid errorChannelId in errorChannels)
                    {
                        // The index is read before Remove so that the camera number at the same
                        // position can be removed and the two lists stay aligned.
                        int idx = Settings.Instance.MacroscopIds.IndexOf(errorChannelId);
                        Settings.Instance.MacroscopIds.Remove(errorChannelId);
                        if (idx != -1)
                            Settings.Instance.OrionIds.RemoveAt(idx);
                    }
                    Settings.Instance.SaveSettings();
                    Log.Info("ok");
                }
                Log.Info("Running real-time channels ...");
                // Channels start pushing events into _channelsEventQueue for this instance only
                // from this point on.
                foreach (RealTimeFrameProviding.RealTimeCameraChannel rtChannel in _channelsList.Values)
                    rtChannel.AttachEventQueue(_syncThreadId, _channelsEventQueue);

                // Waits for one state per created channel, for at most 60 seconds. The int
                // subtraction of tick counts still gives the elapsed time when
                // Environment.TickCount wraps past int.MaxValue.
                int tickCount = Environment.TickCount;
                while (threadArgs.IsNotCanceled)
                {
                    lock (_orionCamerasStates)
                    {
                        if (_orionCamerasStates.Count == orionStateCount)
                            break;
                    }
                    if (Environment.TickCount - tickCount >= 60000)
                        break;

                    Util.ThreadUtils.SleepSmart(1000);
                }
                Log.Info("OK");
                SettingsForm.Instance.OnConfigurationReceived();
                Log.Info("Configuration Check ...");

                // Blocks until at least one Settings entry has a camera number, setting
                // WaitingForSettings and sleeping 500 ms on each pass, including once more after a
                // link is found.
                bool isAnyChannelLinked = false;
                while (threadArgs.IsNotCanceled && !isAnyChannelLinked)
                {
                    lock (Settings.Instance.MacroscopIds)
                    {
                        for (int i = 0; i < Settings.Instance.OrionIds.Count; ++i)
                        {
                            if (Settings.Instance.OrionIds[i] != -1)
                            {
                                isAnyChannelLinked = true;
                                break;
                            }
                        }
                    }

                    Kostyl.SetSyncThreadStatus(SyncThreadStatus.WaitingForSettings);
                    Util.ThreadUtils.SleepSmart(500);
                }
                Log.Info("OK");
                // A new OrionBridge is created on every run with this instance's disconnect and
                // datagram handlers, replacing the static instance used by every send below.
                Gardalor.OrionCOMBridge.OrionBridge.Instance = new Gardalor.OrionCOMBridge.OrionBridge()
                {
                    OnDisconnectedHandler = this.OnOrionDisconnected,
                    OnEventReceivedHandler = this.OnPacketFromOrion
                };
                WaitConnectionWithOrion();
                Kostyl.SetSyncThreadStatus(SyncThreadStatus.Active);
                while (threadArgs.IsNotCanceled)
                {
                    // The 500 ms timeout returns null when nothing arrives, so cancellation is
                    // rechecked at least that often.
                    InternalEvent e = _eventsQueue.Dequeue(500);
                    if (e == null)
                        continue;

                    if (e is EventFromOrion)
                    {
                        Gardalor.OrionCOMPacket.OrionDatagram datagram = e.Datagram;
                        switch (datagram.Opcode)
                        {
                            case Gardalor.OrionCOMPacket.OrionOpcode.CmdExecConfirm:
                                break;
                            case Gardalor.OrionCOMPacket.OrionOpcode.ClientInfoResponse:
                                break;
                            // The peer's query carries its address: the local address is estimated
                            // from it, a ClientInfoResponse is sent, and only then may queued
                            // outgoing datagrams be forwarded.
                            case Gardalor.OrionCOMPacket.OrionOpcode.ClientInfoQuery:
                            {
                                Log.Info("Orion address: " + datagram.SourceAddress);
                                Gardalor.OrionCOMBridge.OrionBridge.Instance.OwnIPAddress = CalcBestIPAddress(datagram.SourceAddress);
                                Log.Info("Estimated IP: " + Gardalor.OrionCOMBridge.OrionBridge.Instance.OwnIPAddress);
                                Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(new Gardalor.OrionCOMPacket.OrionDatagram
                                    (Gardalor.OrionCOMPacket.OrionOpcode.ClientInfoResponse));
                                _orionIsReadyToGetDatagrams = true;
                                break;
                            }
                            case Gardalor.OrionCOMPacket.OrionOpcode.MonitorCmd:
                            {
                                // Steps by two, so only the packets at even positions are examined
                                // and each packet following one is skipped. A camera number not in
                                // OrionIds is logged and skipped; the continue also leaves the
                                // lock.
                                for (int i = 0; i < datagram.Packets.Length; i += 2)
                                {
                                    Gardalor.OrionCOMPacket.OrionEventPacket eventPacket = datagram.Packets[i];
                                    Guid macroscopChannelId;
                                    lock (Settings.Instance.MacroscopIds)
                                    {
                                        int idx = Settings.Instance.OrionIds.IndexOf(eventPacket.CameraID);
                                        if (idx == -1)
                                        {
                                            Log.Info(
                                                string.Format("Rettered incorrect monitor number {0}", eventPacket.CameraID));
                                            continue;
                                        }
                                        macroscopChannelId = Settings.Instance.MacroscopIds[idx];
                                    }
                                    // In InClient mode a show request goes to MacroscopBridge,
                                    // otherwise a topmost own window is opened; hide requests act
                                    // only in InOwnWindow mode.
                                    if (eventPacket.EventType == Gardalor.OrionCOMPacket.OrionCameraEvent.OnShowMonitor)
                                    {
                                        if (Settings.Instance.MonitorsShowType == MonitorsShowType.InClient)
                                        {
                                            MacroscopBridge.Instance.ShowInAlarmMonitorRequest(macroscopChannelId);
                                        }
                                        else
                                        {
                                            CreateAndShowMonitor(macroscopChannelId, true);
                                        }
                                    }
                                    else if (eventPacket.EventType == Gardalor.OrionCOMPacket.OrionCameraEvent.OnHideMonitor)
                                    {
                                        if(Settings.Instance.MonitorsShowType == MonitorsShowType.InOwnWindow)
                                            HideMonitor(macroscopChannelId);
                                    }
                                }
                                    // One confirmation is sent per MonitorCmd datagram, including
                                    // when some or all camera numbers were unknown.
                                    Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(new Gardalor.OrionCOMPacket.OrionDatagram
                                        (Gardalor.OrionCOMPacket.OrionOpcode.CmdExecConfirm));
                            }
                                break;
                            case Gardalor.OrionCOMPacket.OrionOpcode.CameraCmd:
                            {
                                // Locks are taken in the order MacroscopIds then
                                // _orionCamerasStates, as in the CameraStateQuery branch. Each
                                // command produces exactly one reply datagram.
                                lock (Settings.Instance.MacroscopIds)
                                {
                                    lock (_orionCamerasStates)
                                    {
                                        for (int i = 0; i < datagram.Packets.Length; )
                                        {
                                            Gardalor.OrionCOMPacket.OrionCameraEvent cameraEvent =
                                                datagram.Packets[i].EventType;
                                            int id = datagram.Packets[i].CameraID;
                                            int presetId = -1;
                                            if (cameraEvent == Gardalor.OrionCOMPacket.OrionCameraEvent.OnPTZCommand)
                                            {
                                                // A PTZ command occupies two packets: the first
                                                // carries the preset number in its CameraID field
                                                // and the second carries the camera.
                                                id = datagram.Packets[i + 1].CameraID;
                                                presetId = datagram.Packets[i].CameraID;
                                                i += 2;
                                            }
                                            else
                                            {
                                                ++i;
                                            }
                                            int idx = Settings.Instance.OrionIds.IndexOf(id);
                                            Gardalor.OrionCOMPacket.OrionDatagram packForOrion;
                                            // A camera number without a Settings entry, or an
                                            // entry without a recorded state, is answered with
                                            // CmdExecError.
                                            if (idx == -1 || !_orionCamerasStates.ContainsKey(idx))
                                            {
                                                packForOrion =
                                                    new Gardalor.OrionCOMPacket.OrionDatagram(
                                                        Gardalor.OrionCOMPacket.OrionOpcode.CmdExecError);
                                            }
                                            else
                                            {
                                                OrionCameraState camState = _orionCamerasStates[idx];
                                                packForOrion =
                                                    new Gardalor.OrionCOMPacket.OrionDatagram(
                                                        Gardalor.OrionCOMPacket.OrionOpcode.ClientEvent);
                                                if (cameraEvent == Gardalor.OrionCOMPacket.OrionCameraEvent.EnableMDetector)
                                                {
                                                    camState.Settings.IsMDEnabled = true;
                                                    packForOrion.AddPacket(
                                                        new Gardalor.OrionCOMPacket.OrionEventPacket(id,
                                                            Gardalor.OrionCOMPacket.OrionCameraEvent.EnableMDetector,
                                                            DateTime.Now));
                                                }
                                                else if (cameraEvent == Gardalor.OrionCOMPacket.OrionCameraEvent.DisableMDetector)
                                                {
                                                    camState.Settings.IsMDEnabled = false;
                                                    // Disabling the detector reports an alarm end before
                                                    // the disable, two packets in one reply.
                                                    packForOrion.AddPacket(
                                                        new Gardalor.OrionCOMPacket.OrionEventPacket(id,
                                                            Gardalor.OrionCOMPacket.OrionCameraEvent.OnMDetectorAlarmEnd,
                                                            DateTime.Now));
                                                    packForOrion.AddPacket(
                                                        new Gardalor.OrionCOMPacket.OrionEventPacket(id,
                                                            Gardalor.OrionCOMPacket.OrionCameraEvent.DisableMDetector,
                                                            DateTime.Now));
                                                }
                                                else if (cameraEvent ==
                                                         Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraRecordBegin
                                                         ||
                                                         cameraEvent ==
                                                         Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraRecordEnd)
                                                {
                                                    bool value =
                                                        cameraEvent ==
                                                        Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraRecordBegin;
                                                    Guid guid = Settings.Instance.MacroscopIds[idx];
                                                    // The Settings entry at the same index gives the
                                                    // channel id; when switching manual recording fails,
                                                    // the reply is replaced by CmdExecError.
                                                    if (MacroscopBridge.Instance.SwitchManualRecCommand(guid, value))
                                                    {
                                                        packForOrion.AddPacket(
                                                            new Gardalor.OrionCOMPacket.OrionEventPacket(id, cameraEvent,
                                                                DateTime.Now));
                                                    }
                                                    else
                                                    {
                                                        packForOrion =
                                                            new Gardalor.OrionCOMPacket.OrionDatagram(
                                                                Gardalor.OrionCOMPacket.OrionOpcode.CmdExecError);
                                                    }
                                                }
                                                else if (cameraEvent ==
                                                         Gardalor.OrionCOMPacket.OrionCameraEvent.OnPTZCommand)
                                                {
                                                    Guid guid = Settings.Instance.MacroscopIds[idx];
                                                    // A PTZ command and any other recognised event are
                                                    // answered with a ClientEvent datagram that holds no
                                                    // packets.
                                                    MacroscopBridge.Instance.SetPresetCommand(guid, presetId);
                                                }
                                            }
                                            Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(packForOrion);
                                        }
                                    }
                                }
                            }
                                break;
                            // After the peer announces shutdown, forwarding stops, the thread
                            // waits two seconds and then reconnects; forwarding resumes only after
                            // the next ClientInfoQuery is answered.
                            case Gardalor.OrionCOMPacket.OrionOpcode.ServerIsClosing:
                            {
                                Kostyl.SetSyncThreadStatus(SyncThreadStatus.OrionIsDown);
                                Gardalor.OrionCOMBridge.OrionBridge.Instance.Disconnect();
                                _orionIsReadyToGetDatagrams = false;
                                Util.ThreadUtils.SleepSmart(2000);
                                WaitConnectionWithOrion();
                                Kostyl.SetSyncThreadStatus(SyncThreadStatus.Active);
                            }
                                break;
                            default:
                                // CameraStateQuery is handled in the default branch, and any other
                                // unlisted opcode is ignored. The response holds one packet per
                                // queried camera number, in query order.
                                if (datagram.Opcode == Gardalor.OrionCOMPacket.OrionOpcode.CameraStateQuery)
                                {
                                    Gardalor.OrionCOMPacket.OrionDatagram datagramToOrion =
                                        new Gardalor.OrionCOMPacket.OrionDatagram(
                                            Gardalor.OrionCOMPacket.OrionOpcode.CameraStateResponse);
                                    lock (Settings.Instance.MacroscopIds)
                                    {
                                        lock (_orionCamerasStates)
                                        {
                                            for (int i = 0; i < datagram.Packets.Length; ++i)
                                            {
                                                int camId = datagram.Packets[i].CameraID;
                                                int idx = Settings.Instance.OrionIds.IndexOf(camId);
                                                // Unknown camera numbers, or entries with no
                                                // recorded state, are reported as disconnected.
                                                if (idx == -1 || !_orionCamerasStates.ContainsKey(idx))
                                                {
                                                    Log.Info(
                                                        string.Format("CameraStateQuery. Camera with index {0} not found." +
                                                            "We send the OnCameraDisconnected package.", camId));
                                                    datagramToOrion.AddPacket(
                                                        new Gardalor.OrionCOMPacket.OrionEventPacket(camId,
                                                            Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraDisconnected,
                                                            DateTime.Now));
                                                }
                                                else
                                                {
                                                    OrionCameraState camState = _orionCamerasStates[idx];
                                                    Guid macroscopChannelId = Settings.Instance.MacroscopIds[idx];
                                                    // The channel list is used here only for the log
                                                    // message; the reported state comes from
                                                    // camState.IsConnected alone.
                                                    if (!_channelsList.ContainsKey(macroscopChannelId))
                                                    {
                                                        Log.Info(
                                                            string.Format("CameraStateQuery.This channel {0} is absent.",
                                                                macroscopChannelId));
                                                    }
                                                    else
                                                    {
                                                        Log.Info(
                                                            string.Format("CameraStateQuery. Camera condition {0} - {1}",
                                                                _channelsList[macroscopChannelId].Name,
                                                                camState.IsConnected ? "Connected" : "Disabled"));
                                                    }
                                                    datagramToOrion.AddPacket(
                                                        new Gardalor.OrionCOMPacket.OrionEventPacket(camId,
                                                            camState.IsConnected
                                                                ? Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraConnected
                                                                : Gardalor.OrionCOMPacket.OrionCameraEvent
                                                                      .OnCameraDisconnected, DateTime.Now));
                                                }
                                            }
                                        }
                                    }
                                    Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(datagramToOrion);
                                }
                                break;
                        }
                    }
                    else if (_orionIsReadyToGetDatagrams && e is EventToOrion)
                    {
                        // Outgoing datagrams dequeued before the peer is ready are dropped, not
                        // kept for later.
                        Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(e.Datagram);
                    }
                }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
            }
            catch (System.Threading.ThreadAbortException)
            {
                Log.Info("Force shutdown of the sync thread");
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while executing synchronization thread, generic restart...");
                // The restart is queued on the dispatcher, and the sync thread then returns.
                Application.Current.Dispatcher.BeginInvoke(new Action(this.Restart), SDKCommon.DefaultPluginDispatcherPriority);
            }
        }

        /// <summary>
        /// Applies a change in the camera number linked to a channel. A removed link detaches and
        /// possibly drops the old channel, forgets its camera state and queues an
        /// OnCameraDisconnected packet; a new link reuses or creates the channel and attaches the
        /// event queue. The datagram always goes through _eventsQueue, even with no packets.
        /// </summary>
        public void OnConnectorIsChanged(Guid channelId, Guid oldChannelId, int oldCameraId, int newCameraId)
        {
            try
            {
                // Nothing happens when the camera number is unchanged, including the -1 to -1
                // case.
                if (oldCameraId == -1 && newCameraId == -1 || (oldCameraId == newCameraId))
                    return;

                Gardalor.OrionCOMPacket.OrionDatagram datagram =
                    new Gardalor.OrionCOMPacket.OrionDatagram(Gardalor.OrionCOMPacket.OrionOpcode.ClientEvent);

                lock (Settings.Instance.MacroscopIds)
                {
                    if (oldCameraId != -1)
                    {
                        // The old channel must be in _channelsList; the indexer throws otherwise
                        // and the catch logs it, so no datagram is queued.
                        RealTimeFrameProviding.RealTimeCameraChannel rtChannel = _channelsList[oldChannelId];
                        rtChannel.DetachEventQueue(_syncThreadId);
                        if (!rtChannel.EventReceiver.Active)
                            _channelsList.Remove(oldChannelId);

                        // The state is keyed by the position of oldChannelId in MacroscopIds at
                        // the time of the call; an id not found gives -1, and removing key -1 does
                        // nothing.
                        _orionCamerasStates.Remove(Settings.Instance.MacroscopIds.IndexOf(oldChannelId));
                        datagram.AddPacket(new Gardalor.OrionCOMPacket.OrionEventPacket(oldCameraId,
                            Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraDisconnected, DateTime.Now));
                    }
                    if (newCameraId != -1)
                    {
                        lock (_orionCamerasStates)
                        {
                            RealTimeFrameProviding.RealTimeCameraChannel rtChannel;
                            if (_channelsList.ContainsKey(channelId))
                            {
                                rtChannel = _channelsList[channelId];
                            }
                            else
                            {
                                rtChannel = MacroscopBridge.Instance.CreateRealTimeCameraChannel(channelId, true);
                                _channelsList.Add(channelId, rtChannel);
                            }
                            rtChannel.AttachEventQueue(_syncThreadId, _channelsEventQueue);
                        }
                    }
                }

                // Sent by the sync loop only once the peer is ready; a datagram queued earlier is
                // discarded.
                _eventsQueue.Enqueue(new EventToOrion(datagram));
            }
            catch (Exception e)
            {
                Log.Error(e, string.Empty);
            }
        }

        /// <summary>
        /// Drops every real-time channel whose Settings entry has camera number -1. Every key must
        /// be present in MacroscopIds, because an absent key gives index -1 and the OrionIds
        /// indexer then throws.
        /// </summary>
        public void CheckAndRemoveRTChannels()
        {
            lock (_channelsList)
            {
                List<Guid> removeChannels = new List<Guid>();
                foreach (Guid chID in _channelsList.Keys)
                {
                    if (Settings.Instance.OrionIds[Settings.Instance.MacroscopIds.IndexOf(chID)] == -1)
                        removeChannels.Add(chID);
                }

                // Ids are removed in a second pass because removing from a dictionary while
                // enumerating its keys throws.
                foreach (Guid id in removeChannels)
                {
                    _channelsList.Remove(id);
                }
            }
        }

        /// <summary>
        /// Expects the window being placed to be already in ActiveMonitors and enumerated last, so
        /// a count of 1 means it is the only window and the entry at Count - 2 is the previous one.
        /// </summary>
        public Point GetNextMonitorPosition(double width,double height)
        {
            Dictionary<Guid, VideoViewForm> dict = Instance.ActiveMonitors;
            Point point = new Point();
            if (Settings.Instance.MonitorsLocationSetting == MonitorsLocationSettings.Cascade)
            {
                lock (dict)
                {
                    // если никого на экране нет, то активное окно пыдет по центру 
                    if (dict.Count == 1)
                    {
                        point.X = (SystemParameters.PrimaryScreenWidth - width)/2;
                        point.Y = (SystemParameters.PrimaryScreenHeight - height)/2;
                    }
                    else
                    {
                        // позиционируем окно так, чтобы оно закрыло все предыдущие,
                        // но сдвигем (поз, наиболее верхнее) окно на Offset под углом
                        // в 45 градусов
                        VideoViewForm videoViewFormLast = dict.Values.ElementAt(dict.Count - 2);
                        // Example of the cascade step: a previous window at (100, 80) puts the new
                        // one at (139, 119).
                        point.X = videoViewFormLast.Left + 39;
                        point.Y = videoViewFormLast.Top + 39;
                    }
                }
            }
            else
            {
                lock (dict)
                {
                    // Tiled layout: the first window goes to the top left corner of the primary
                    // screen.
                    if (dict.Count == 1)
                    {
                        point.X = 0;
                        point.Y = 0;
                    }
                    else
                    {
                        VideoViewForm videoViewFormLast = dict.Values.ElementAt(dict.Count - 2);
                        double lastWindowRight = videoViewFormLast.Left + videoViewFormLast.ActualWidth;
                        // The new window goes right of the previous one when at least half its
                        // width fits. Example: previous Left 0, ActualWidth 640, new width 640 on
                        // a 1920-pixel screen gives 640 + 320 < 1920, so X = 640 at the same Top.
                        if (lastWindowRight + width/2 < SystemParameters.PrimaryScreenWidth)
                        {
                            point.X = lastWindowRight;
                            point.Y = videoViewFormLast.Top;
                        }
                        else
                        {
                            double lastWindowBottom = videoViewFormLast.Top + videoViewFormLast.ActualHeight;
                            // Otherwise a new row starts at the current offset below the previous
                            // window if half the new height fits; if not, the offset grows by 39
                            // and the window starts a fresh diagonal block at (offset, offset).
                            if (lastWindowBottom + height/2 < SystemParameters.PrimaryScreenHeight)
                            {
                                point.X = _monitorPositionOffset;
                                point.Y = lastWindowBottom;
                            }
                            else
                            {
                                _monitorPositionOffset += 39;
                                point.X = _monitorPositionOffset;
                                point.Y = _monitorPositionOffset;
                            }
                        }
                    }
                }
            }
            return point;
        }
        #endregion

        #region Host interface implementation

        /// <summary>
        /// Starts a new sync thread on every call; Restart and the config-change handler call Stop
        /// first so that only one runs.
        /// </summary>
        public void Start()
        {
            _syncThread = Gardalor.Util.ThreadWrapper.Run(this.SyncThreadFunc, "SyncThread");
        }

        /// <summary>
        /// Sets the Shutdowning status even when no thread is running. The early return still runs
        /// the finally block, so Detach runs on every call.
        /// </summary>
        public void Stop()
        {
            try
            {
                Kostyl.SetSyncThreadStatus(SyncThreadStatus.Shutdowning);
                if (_syncThread == null)
                    return;                
                // The config-change subscription is removed before the thread is interrupted, so a
                // restart triggered by a config change cannot start during the stop.
                _commonConfigController.ConfigOnServerChangedCritical -= OnMacroscopConfigChanged;
                if (_syncThread != null)
                    _syncThread.InterruptAndStop();
                _syncThread = null;
            }
            catch (Exception e)
            {
                Log.Error(e, string.Empty);
            }
            finally
            {
                Detach();
            }
        }

        /// <summary>
        /// Queues Stop followed by Start as a single dispatcher callback, so the sync thread's
        /// handlers can call it without stopping their own thread directly.
        /// </summary>
        public void Restart()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Stop();
                Start();
            }), SDKCommon.DefaultPluginDispatcherPriority);
        }
        #endregion

        /// <summary>
        /// Resets the runtime state shared by a run: forwarding off, channels detached and cleared,
        /// camera states and pending events dropped. If OrionBridge is connected it reports every
        /// linked camera as disconnected and disconnects, then closes all monitor windows on the
        /// dispatcher; failures are logged.
        /// </summary>
        private void Detach()
        {
            try
            {
                _orionIsReadyToGetDatagrams = false;

                foreach (RealTimeFrameProviding.RealTimeCameraChannel rtChannel in _channelsList.Values)
                {
                    rtChannel.DetachEventQueue(_syncThreadId);
                }
                _orionCamerasStates.Clear();
                _channelsList.Clear();
                _eventsQueue.Clear();
                Kostyl.ClearChannelsSubMenu();

                if (Gardalor.OrionCOMBridge.OrionBridge.Instance != null && Gardalor.OrionCOMBridge.OrionBridge.Instance.IsConnected)
                {
                    lock (Settings.Instance.MacroscopIds)
                    {
                        Gardalor.OrionCOMPacket.OrionDatagram datagram = new Gardalor.OrionCOMPacket.OrionDatagram
                                    (Gardalor.OrionCOMPacket.OrionOpcode.ClientEvent);
                        int packetCount = 0;
                        foreach (int id in Settings.Instance.OrionIds)
                        {
                            if (id == -1) continue;
                            // The count is checked before adding, so each full datagram carries
                            // four packets. Example: nine linked cameras are sent as 4, 4 and 1.
                            if (packetCount > 3)
                            {
                                Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(datagram);
                                datagram = new Gardalor.OrionCOMPacket.OrionDatagram
                                    (Gardalor.OrionCOMPacket.OrionOpcode.ClientEvent);
                                packetCount = 0;
                            }
                            datagram.AddPacket(new Gardalor.OrionCOMPacket.OrionEventPacket(id,
                                Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraDisconnected,
                            DateTime.UtcNow.ToLocalTime()));
                            packetCount++;
                        }
                        // The last, partly filled datagram is sent only if it holds at least one
                        // packet.
                        if (datagram.Packets.Length > 0)
                            Gardalor.OrionCOMBridge.OrionBridge.Instance.Send(datagram);
                    }
                    Gardalor.OrionCOMBridge.OrionBridge.Instance.Disconnect();
                }
                
                CallbackDelegate action = delegate
                {
                    try
                    {
                        lock (_activeMonitors)
                        {
                            foreach (VideoViewForm vw in _activeMonitors.Values)
                            {
                                vw.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, string.Empty);
                    }
                };
                Application.Current.Dispatcher.BeginInvoke(action, SDKCommon.DefaultPluginDispatcherPriority);
            }
            catch (Exception e)
            {
                Log.Error(e, string.Empty);
            }
        }

        #region IRtChannelsProvider

        /// <summary>
        /// The setter replaces the dictionary object; the locks in this class are taken on whatever
        /// object the field holds at the time.
        /// </summary>
        public Dictionary<Guid, RealTimeFrameProviding.RealTimeCameraChannel> ChannelsList
        {
            get { return _channelsList; }
            set { _channelsList = value; }
        }

        /// <summary>
        /// Always reports success.
        /// </summary>
        public bool Authenticate() { return true; }

        /// <summary>
        /// Prefers the channel of an open monitor window, which is a different instance from the
        /// one in _channelsList, and returns null when neither holds the id.
        /// </summary>
        private Gardalor.RealTimeFrameProviding.RealTimeCameraChannel GetClientRealTimeCameraChannel(Guid channelId)
        {
            Gardalor.RealTimeFrameProviding.RealTimeCameraChannel clientRealTimeCameraChannel = null;
            if (_activeMonitors.ContainsKey(channelId))
                return _activeMonitors[channelId].CurrentChannel;
            lock (_channelsList)
            {
                if (_channelsList.ContainsKey(channelId))
                    clientRealTimeCameraChannel = _channelsList[channelId];
            }
            return clientRealTimeCameraChannel;
        }

        /// <summary>
        /// Reads the current client configuration each time, not the _cmnConf snapshot.
        /// </summary>
        public Gardalor.Config.CommonConfig Config { get { return ClientContext.ClientCmnConfig; } }

        /// <summary>
        /// The server-side channel lookups and the system-event subscription methods below are not
        /// supported by this client core and throw NotSupportedException.
        /// </summary>
        public RealTimeFrameProviding.RealTimeCameraChannel GetServerRealTimeCameraChannel(Guid channelId)
        {
            throw new NotSupportedException();
        }

        public RealTimeFrameProviding.RealTimeCameraChannel GetClientRealTimeCameraChannel(Guid channelId, Gardalor.Config.User user)
        {
            throw new NotSupportedException();
        }

        public RealTimeFrameProviding.RealTimeCameraChannel GetServerRealTimeCameraChannel(Guid channelId, int num)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Created in the constructor from the stored server URL storage.
        /// </summary>
        public RealTimeFrameProviding.IRealTimeSystemEventsChannel RealTimeSystemEventsChannel
        {
            get { return _clientRealTimeSystemEventsChannel; }
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsDatabaseUnavailable
        {
            get { return false; }
        }
        public void SubscribeSystemEvent(Guid subscriberId, Type systemEventType, RealTimeFrameProviding.NewChannelEventEventHandler handler)
        {
            throw new NotSupportedException();
        }

        public void SubscribeSystemEvent(Guid subscriberId, RealTimeFrameProviding.NewChannelEventEventHandler handler)
        {
            throw new NotSupportedException();
        }

        public void UnsubscribeSystemEvent(Guid subscriberId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// System events are sent through the system events channel; any other event becomes a
        /// GenerateEventCommand on the client channel, and is dropped when no channel exists for
        /// its ChannelId.
        /// </summary>
        public void GenerateCoreEventOnServer(RealTimeFrameProviding.CoreEvent coreEvent)
        {
            if (RealTimeFrameProviding.CoreEventExtension.IsSystemEvent(coreEvent))
            {
                _clientRealTimeSystemEventsChannel.GenerateSystemEventOnServer(coreEvent);
                return;
            }
            RealTimeFrameProviding.RealTimeCameraChannel rtChannel = GetClientRealTimeCameraChannel(coreEvent.ChannelId);
            if (rtChannel != null)
                rtChannel.ExecCommand(new RealTimeFrameProviding.GenerateEventCommand(coreEvent), true);
        }

        bool RealTimeFrameProviding.IRtChannelsProvider.IsRealTimeCameraChannelExist(Guid channelId)
        {
            lock (_channelsList)
            {
                return _channelsList.ContainsKey(channelId);
            }
        }

        RealTimeFrameProviding.RealTimeCameraChannel RealTimeFrameProviding.IRtChannelsProvider.GetRealTimeCameraChannel(Guid channelId)
        {
            return GetClientRealTimeCameraChannel(channelId);
        }

        /// <summary>
        /// The lock covers only getting the Values view; the returned collection is live and
        /// reflects later changes to _channelsList.
        /// </summary>
        IEnumerable<RealTimeFrameProviding.RealTimeCameraChannel> RealTimeFrameProviding.IRtChannelsProvider.GetAllRealTimeCameraChannels()
        {
            lock (_channelsList)
            {
                return _channelsList.Values;
            }
        }

        /// <summary>
        /// Reads EventSourceAttribute from the raw event's type, inherited attributes included, and
        /// compares the SourceId of the first one found with a fixed id; a type without the
        /// attribute gives false.
        /// </summary>
        private bool IsAbandonedObjectEvent(RealTimeFrameProviding.CoreEvent newEvent)
        {
            Type type = newEvent.RawEvent.GetType();
            object[] attribs = type.GetCustomAttributes(typeof(RealTimeFrameProviding.EventSourceAttribute), true);
            if (!attribs.Any())
                return false;
            RealTimeFrameProviding.EventSourceAttribute attrib = (RealTimeFrameProviding.EventSourceAttribute)attribs.First();
            Guid abandonedObjectSourceId = new Guid("EDF48EE0-55B0-75C0-93A0-98E739AA6124");
            return attrib.SourceId.Equals(abandonedObjectSourceId);
        }

        /// <summary>
        /// Adds an OnCameraConnected packet only on the transition from disconnected to connected,
        /// so repeated calls for a connected camera add nothing.
        /// </summary>
        private void SetCameraStateToConnected(Gardalor.OrionCOMPacket.OrionDatagram packetForOrion, OrionCameraState camState,
            int cameraId, DateTime eventTime)
        {
            if (camState.IsConnected) return;
            camState.IsConnected = true;
            packetForOrion.AddPacket(new Gardalor.OrionCOMPacket.OrionEventPacket(cameraId,
                Gardalor.OrionCOMPacket.OrionCameraEvent.OnCameraConnected, eventTime));

        }
        #endregion
    }
}
