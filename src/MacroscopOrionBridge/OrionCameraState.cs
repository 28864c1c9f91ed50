namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// What the sync thread knows of one linked camera.
    /// </summary>
    public class OrionCameraState
    {
        public OrionCameraState()
        {
            Settings = new OrionCameraSettings();
        }

        public bool IsConnected { get; set; }

        public OrionCameraSettings Settings { get; private set; }
    }

    public class OrionCameraSettings
    {
        public OrionCameraSettings()
        {
            IsMDEnabled = true;
        }

        /// <summary>
        /// Motion detection alarms go to Orion unless Orion turned them off.
        /// </summary>
        public bool IsMDEnabled { get; set; }
    }
}
