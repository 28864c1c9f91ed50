using System;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// Reaches the host: its configuration, its channels and the commands sent on them.
    /// </summary>
    public class MacroscopBridge
    {
        public static MacroscopBridge Instance;

        private readonly ICommonConfigController _commonConfigController;

        public MacroscopBridge(ICommonConfigController commonConfigController)
        {
            _commonConfigController = commonConfigController;
        }

        /// <summary>
        /// Takes the server's configuration as the client's; false while the server has given none.
        /// </summary>
        public bool GetConfigFromServer()
        {
            CommonConfig config = _commonConfigController.GetCommonConfig();
            if (config == null)
                return false;
            ClientContext.ClientCmnConfig = config;
            return true;
        }

        /// <summary>
        /// A channel for an enabled channel of the configuration, null otherwise; forOrion: the
        /// channel carries the events for Orion, else it is for viewing.
        /// </summary>
        public RealTimeCameraChannel CreateRealTimeCameraChannel(Guid channelId, bool forOrion)
        {
            SecChannel secChannel = ClientContext.ClientCmnConfig.ChannelsConfig.GetChannel(channelId);
            if (secChannel == null || secChannel.IsDisabled)
                return null;
            return new RealTimeCameraChannel(secChannel.Id, secChannel.Name, forOrion);
        }

        public void ShowInAlarmMonitorRequest(Guid channelId)
        {
            AlarmMonitor.Show(channelId);
        }

        /// <summary>
        /// Switches manual recording on for the configured time, or off; false when the channel
        /// did not take the command.
        /// </summary>
        public bool SwitchManualRecCommand(Guid channelId, bool isOn)
        {
            RealTimeCameraChannel channel = CreateRealTimeCameraChannel(channelId, true);
            return channel != null &&
                   channel.ExecCommand(new ManualRecordCommand(isOn, Settings.Instance.RecordTimeIntervalMs), true);
        }

        public void SetPresetCommand(Guid channelId, int presetId)
        {
            RealTimeCameraChannel channel = CreateRealTimeCameraChannel(channelId, true);
            if (channel != null)
                channel.ExecCommand(new GoToPresetCommand(presetId), true);
        }
    }
}
