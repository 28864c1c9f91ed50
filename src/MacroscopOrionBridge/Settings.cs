using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// The bridge's settings, kept in an XML file; a missing file gives the defaults.
    /// </summary>
    public class Settings
    {
        public static Settings Instance;

        private string _fileName;

        public Settings()
        {
            MacroscopIds = new List<Guid>();
            OrionIds = new List<int>();
            RecordTimeIntervalMs = Common.OneHourInMs;
            ServerIP = "localhost";
            ServerPort = "8080";
            UserName = string.Empty;
            UserPasswordHash = string.Empty;
            OrionServerUrl = string.Empty;
            MonitorsShowType = MonitorsShowType.InOwnWindow;
            MonitorsLocationSetting = MonitorsLocationSettings.Mosaic;
        }

        /// <summary>
        /// Host channels; OrionIds holds the Orion camera number at the same position, -1 when the
        /// channel is not linked.
        /// </summary>
        public List<Guid> MacroscopIds { get; set; }

        public List<int> OrionIds { get; set; }

        /// <summary>
        /// The address reported to Orion; empty: chosen from Orion's address.
        /// </summary>
        public string IpAddress { get; set; }

        public int RecordTimeIntervalMs { get; set; }

        public string ServerIP { get; set; }

        public string ServerPort { get; set; }

        public string UserName { get; set; }

        public string UserPasswordHash { get; set; }

        /// <summary>
        /// The host of Orion's COM server; empty: this machine.
        /// </summary>
        public string OrionServerUrl { get; set; }

        public bool OrionConnectLocal { get; set; }

        public MonitorsShowType MonitorsShowType { get; set; }

        public MonitorsLocationSettings MonitorsLocationSetting { get; set; }

        public static Settings Load(string fileName)
        {
            Settings settings = new Settings();
            if (File.Exists(fileName))
            {
                using (FileStream stream = File.OpenRead(fileName))
                    settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
            settings._fileName = fileName;
            return settings;
        }

        public void SaveSettings()
        {
            using (FileStream stream = File.Create(_fileName))
                new XmlSerializer(typeof(Settings)).Serialize(stream, this);
        }
    }
}
