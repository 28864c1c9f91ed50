// Stand-in for the video surveillance host's viewer controls (assembly GUI): the host's video
// renderer cannot be had here. The viewers show only the channel that they are on.
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using Gardalor.Config;
using Gardalor.GUI.TimeZones;

namespace Gardalor
{
    public static class SDKCommon
    {
        public const DispatcherPriority DefaultPluginDispatcherPriority = DispatcherPriority.Normal;
    }
}

namespace Gardalor.GUI
{
    public class RtViewer : UserControl, IDisposable
    {
        public void Initialize(RtViewerInitParams initParams)
        {
        }

        public void GoToChannel(Guid channelId)
        {
            Content = channelId.ToString();
        }

        public void ClearViewer()
        {
            Content = null;
        }

        public void Dispose()
        {
            Content = null;
        }
    }

    public class ArchiveViewer : UserControl, IDisposable
    {
        public void Initialize(ArchiveViewerInitParams initParams)
        {
        }

        public void ApplySettings(ArchiveViewerSettings settings)
        {
        }

        public void GoToChannel(Guid channelId, DateTime startPlayFrom)
        {
            Content = channelId + " " + startPlayFrom.ToLocalTime();
        }

        public void StopAction(bool clear)
        {
        }

        public void Dispose()
        {
            Content = null;
        }
    }

    /// <summary>
    /// A text box for numbers.
    /// </summary>
    public class FilteredTextBox : TextBox
    {
    }

    public class RtViewerInitParams
    {
        public RtViewerInitParams(DummyTimeZoneSettingsProvider timeZoneSettingsProvider)
        {
        }
    }

    public class ArchiveViewerInitParams
    {
        public ArchiveViewerInitParams(DummyTimeZoneSettingsProvider timeZoneSettingsProvider)
        {
        }
    }

    public class ArchiveViewerSettings
    {
        public ArchiveViewerSettings(VideoPlayWorksExporter.VideoPlayWorkspace workspace,
            IArchiveIntervalsProvider archiveIntervalsProvider)
        {
        }
    }

    public static class VideoPlayWorksExporter
    {
        public class VideoPlayWorkspace
        {
            public VideoPlayWorkspace(IArchiveFramesReceiverFabric archiveFramesReceiverFabric,
                IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader,
                object exporter, object decodingService)
            {
            }
        }
    }
}

namespace Gardalor.GUI.TimeZones
{
    public class DummyTimeZoneSettingsProvider
    {
    }
}
