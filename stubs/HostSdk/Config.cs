// Stand-in for the video surveillance host's configuration SDK: the host server cannot be had here.
// Its answer is the configuration kept in an XML file, none until that file is there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardalor.Config
{
    public interface ICommonConfigController
    {
        event Action ConfigOnServerChangedCritical;
        CommonConfig GetCommonConfig();
        void OnConfigChangedCritical();
    }

    public interface IChannelsConfigReader
    {
    }

    public interface IMultiServerConfigReader
    {
    }

    public class CommonConfigController : ICommonConfigController, IChannelsConfigReader,
        IMultiServerConfigReader, IConnectionServersUrlsStorage
    {
        private readonly string _serverConfigFile;

        public CommonConfigController(string serverConfigFile)
        {
            _serverConfigFile = serverConfigFile;
        }

        public event Action ConfigOnServerChangedCritical;

        public CommonConfig GetCommonConfig()
        {
            if (!File.Exists(_serverConfigFile))
                return null;
            using (FileStream stream = File.OpenRead(_serverConfigFile))
                return (CommonConfig)new XmlSerializer(typeof(CommonConfig)).Deserialize(stream);
        }

        public void OnConfigChangedCritical()
        {
            Action handler = ConfigOnServerChangedCritical;
            if (handler != null)
                handler();
        }
    }

    public class CommonConfig
    {
        public CommonConfig()
        {
            ChannelsConfig = new ChannelsConfig();
        }

        public Guid Id { get; set; }

        public Guid RevId { get; set; }

        public ChannelsConfig ChannelsConfig { get; set; }
    }

    public class ChannelsConfig
    {
        public ChannelsConfig()
        {
            SecChannels = new List<SecChannel>();
        }

        public List<SecChannel> SecChannels { get; set; }

        public SecChannel GetChannel(Guid id)
        {
            return SecChannels.Find(c => c.Id == id);
        }
    }

    public class SecChannel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsDisabled { get; set; }
    }

    public class User
    {
        public UserGroup Group { get; set; }
    }

    public class UserGroup
    {
        public bool CanChangeChannelMode { get; set; }

        public bool CanManageRec { get; set; }
    }
}

namespace ClientCmnConfig
{
    /// <summary>
    /// The channels of the client's current configuration.
    /// </summary>
    public static class ChannelsConfig
    {
        public static Gardalor.Config.SecChannel GetChannel(Guid id)
        {
            return Gardalor.ClientContext.ClientCmnConfig.ChannelsConfig.GetChannel(id);
        }
    }
}
