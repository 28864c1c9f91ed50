/*
 * Tests how the bridge maps host events onto OrionCameraEvent values, how Settings survive a save
 * and load, and how MacroscopBridge serves channels and commands from the configuration it reads
 * through CommonConfigController. The file-based tests name their XML file with a fresh GUID in
 * the temp folder, so it never exists beforehand and runs don't share files. The last test sets
 * the static Settings.Instance and subscribes to the static CommandSent event, removing its
 * handler in a finally block.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using CommonTools.Algorithms.Tracking;
using Gardalor.Analysis.TrackerNS;
using Gardalor.Config;
using Gardalor.MacroscopOrionBridge;
using Gardalor.OrionCOMPacket;
using Gardalor.RealTimeFrameProviding;
using Xunit;

namespace Gardalor.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Each call uses a new channel id. The category alone decides whether the mapping should
        /// give the start or the end event.
        /// </summary>
        private static CoreEvent TrackEvent(AlertZoneType type, EventCategories category)
        {
            return new CoreEvent(Guid.NewGuid(), new TrackAlertSaveableEvent { AlertType = type }, category);
        }

        /// <summary>
        /// Each row pairs one alert type with its start and end events. Alarm must give the start;
        /// Info, as any other category, must give the end.
        /// </summary>
        [Theory]
        [InlineData(AlertZoneType.OpenRoadPath, OrionCameraEvent.oneOpenPathStart, OrionCameraEvent.oneOpenPathEnd)]
        [InlineData(AlertZoneType.ReverseRoadPath, OrionCameraEvent.oneReversePathStart, OrionCameraEvent.oneReversePathEnd)]
        [InlineData(AlertZoneType.AnomalousBehaviour, OrionCameraEvent.oneAnomalousBehaviourStart, OrionCameraEvent.oneAnomalousBehaviourEnd)]
        public void TrackingAlertGivesStartForAlarmAndEndOtherwise(AlertZoneType type, OrionCameraEvent start, OrionCameraEvent end)
        {
            Assert.Equal(start, OrionCameraEventCreator.CreateOrionTrackingEvent(TrackEvent(type, EventCategories.Alarm)));
            Assert.Equal(end, OrionCameraEventCreator.CreateOrionTrackingEvent(TrackEvent(type, EventCategories.Info)));
        }

        [Fact]
        public void OtherAlertIsRejectedAndAbandonedObjectsAreMapped()
        {
            // Loitering has no Orion counterpart, so the creator is expected to throw rather than
            // return some default event.
            Assert.Throws<InvalidEnumArgumentException>(() =>
                OrionCameraEventCreator.CreateOrionTrackingEvent(TrackEvent(AlertZoneType.Loitering, EventCategories.Alarm)));
            // A plain object is passed as the raw event, so the abandoned-object mapping must
            // depend on the category only.
            Assert.Equal(OrionCameraEvent.oneAbandonedObjectStart, OrionCameraEventCreator.CreateOrionAbandonedObjectEvent(
                new CoreEvent(Guid.NewGuid(), new object(), EventCategories.Alarm)));
            Assert.Equal(OrionCameraEvent.oneAbandonedObjectEnd, OrionCameraEventCreator.CreateOrionAbandonedObjectEvent(
                new CoreEvent(Guid.NewGuid(), new object(), EventCategories.Info)));
        }

        [Fact]
        public void SettingsComeBackFromTheirFile()
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Guid linked = Guid.NewGuid(), unlinked = Guid.NewGuid();
            // The file does not exist yet, so Load is expected to give defaults: no ids and the
            // Mosaic location.
            Settings settings = Settings.Load(fileName);
            Assert.Empty(settings.MacroscopIds);
            Assert.Equal(MonitorsLocationSettings.Mosaic, settings.MonitorsLocationSetting);
            settings.MacroscopIds.AddRange(new[] { linked, unlinked });
            // The -1 checks that a negative id survives the round trip next to an ordinary one.
            settings.OrionIds.AddRange(new[] { 12, -1 });
            settings.RecordTimeIntervalMs = 7200000;
            settings.ServerPort = "8090";
            settings.MonitorsShowType = MonitorsShowType.InClient;
            // SaveSettings takes no path, so it has to write to the file that Load was given.
            settings.SaveSettings();

            Settings loaded = Settings.Load(fileName);
            // The file is deleted before the assertions, so it is removed even when one of them
            // fails.
            File.Delete(fileName);

            Assert.Equal(new[] { linked, unlinked }, loaded.MacroscopIds);
            Assert.Equal(new[] { 12, -1 }, loaded.OrionIds);
            Assert.Equal(7200000, loaded.RecordTimeIntervalMs);
            Assert.Equal("8090", loaded.ServerPort);
            Assert.Equal(MonitorsShowType.InClient, loaded.MonitorsShowType);
        }

        [Fact]
        public void BridgeGivesChannelsOnceTheServerAnswers()
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            MacroscopBridge bridge = new MacroscopBridge(new CommonConfigController(fileName));
            // No file exists under the fresh name, so GetCommonConfig returns null and the bridge
            // must report failure.
            Assert.False(bridge.GetConfigFromServer());

            CommonConfig config = new CommonConfig();
            SecChannel enabled = new SecChannel { Id = Guid.NewGuid(), Name = "Gate" };
            SecChannel disabled = new SecChannel { Id = Guid.NewGuid(), Name = "Yard", IsDisabled = true };
            config.ChannelsConfig.SecChannels.AddRange(new[] { enabled, disabled });
            // The serializer type is the one GetCommonConfig deserializes, so the next call finds
            // a configuration.
            using (FileStream stream = File.Create(fileName))
                new XmlSerializer(typeof(CommonConfig)).Serialize(stream, config);
            Assert.True(bridge.GetConfigFromServer());
            // The file is gone from here on, so the lookups below must rely on the configuration
            // the bridge kept.
            File.Delete(fileName);

            RealTimeCameraChannel channel = bridge.CreateRealTimeCameraChannel(enabled.Id, true);
            Assert.Equal(enabled.Id, channel.ChannelId);
            Assert.Equal("Gate", channel.Name);
            // A disabled channel and an unknown id must both give null.
            Assert.Null(bridge.CreateRealTimeCameraChannel(disabled.Id, true));
            Assert.Null(bridge.CreateRealTimeCameraChannel(Guid.NewGuid(), true));

            Settings.Instance = new Settings { RecordTimeIntervalMs = 5400000 };
            ManualRecordCommand sent = null;
            // The `as` cast means any other command type resets sent to null.
            Action<Guid, ChannelCommand> onSent = (id, command) => sent = command as ManualRecordCommand;
            RealTimeCameraChannel.CommandSent += onSent;
            try
            {
                Assert.True(bridge.SwitchManualRecCommand(enabled.Id, true));
                Assert.False(bridge.SwitchManualRecCommand(disabled.Id, true));
            }
            finally
            {
                // The event is static, so without this line the handler would keep capturing
                // commands in later tests.
                RealTimeCameraChannel.CommandSent -= onSent;
            }
            Assert.True(sent.IsOn);
            Assert.Equal(5400000, sent.RecordTimeMs);
        }
    }
}
