/*
 * Code-behind for a WPF window that shows one camera channel, live in RtViewer or from archive in
 * ArcViewer, with two routed event handlers that hide one viewer and start the other. The
 * constructor builds an archive workspace for ArcViewer's settings, centres the window and
 * initialises both viewers with one shared time zone provider. SetRtChannel must run before either
 * switch handler, because both read CurrentChannel.ChannelId. On close, the viewers are disposed
 * and SyncThread.Instance is given the closed channel's id.
 */
using System;
using System.Windows;
using Gardalor.Config;
using Gardalor.GUI;
using Gardalor.GUI.TimeZones;
using Gardalor.MacroscopOrionBridge;
using Gardalor.OrionCOMBridge;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor.MacroscopOrionBridge
{
    public partial class VideoViewForm
    {
        /// <summary>
        /// Archive playback starts this many seconds before now, so at 12:00:00 UTC it begins at
        /// 11:59:40.
        /// </summary>
        private const int ArchiveStartPlayOffsetSecs = -20;

        public RealTimeCameraChannel CurrentChannel { get; set; }

        public VideoViewForm(IArchiveFramesReceiverFabric archiveFramesReceiverFabric,
                IChannelsConfigReader channelsConfigReader,    
                IMultiServerConfigReader multiServerConfigReader, 
                IArchiveIntervalsProvider archiveIntervalsProvider)
        {
            InitializeComponent();

            var videoPlayWorkspace = new VideoPlayWorksExporter.VideoPlayWorkspace(archiveFramesReceiverFabric, channelsConfigReader, multiServerConfigReader, null, null);
            var archViewerSettings = new ArchiveViewerSettings(videoPlayWorkspace, archiveIntervalsProvider);

            // Centres the window on the primary screen: a 1920-pixel screen and an 800-pixel
            // window give Left = 560.
            Left = (SystemParameters.PrimaryScreenWidth - Width)/2.0d;
            Top = (SystemParameters.PrimaryScreenHeight - Height)/2.0d;

            var timeZoneSettingsProvider = new DummyTimeZoneSettingsProvider();

            RtViewer.Initialize(new RtViewerInitParams(timeZoneSettingsProvider));
            ArcViewer.Initialize(new ArchiveViewerInitParams(timeZoneSettingsProvider));
            ArcViewer.ApplySettings(archViewerSettings);
        }

        public void SetRtChannel(RealTimeCameraChannel channel)
        {
            Title = channel.Name;

            CurrentChannel = channel;
            RtViewer.GoToChannel(CurrentChannel.ChannelId);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The null check skips cleanup when no channel was ever set, and clearing
            // CurrentChannel afterwards keeps the cleanup to once per assigned channel.
            if (CurrentChannel != null)
            {
                RtViewer.Dispose();
                ArcViewer.Dispose();

                SyncThread.Instance.OnMonitorClosed(CurrentChannel.ChannelId);
                CurrentChannel = null;
            }
        }

        private void SwitchToArchive(object sender, RoutedEventArgs e)
        {
            RtViewer.Visibility = Visibility.Hidden;
            RtViewer.ClearViewer();

            // UtcNow makes the archive start time UTC, whatever the machine's local time zone.
            var startPlayFrom = DateTime.UtcNow.AddSeconds(ArchiveStartPlayOffsetSecs);
            ArcViewer.GoToChannel(CurrentChannel.ChannelId, startPlayFrom);
            ArcViewer.Visibility = Visibility.Visible;
        }

        private void SwitchToRealTime(object sender, RoutedEventArgs e)
        {
            ArcViewer.Visibility = Visibility.Hidden;
            ArcViewer.StopAction(true);

            RtViewer.Visibility = Visibility.Visible;
            RtViewer.GoToChannel(CurrentChannel.ChannelId);
        }
    }
}
