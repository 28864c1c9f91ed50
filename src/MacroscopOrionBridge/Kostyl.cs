using System;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// Reaches the program's window from any thread, through its dispatcher.
    /// </summary>
    public static class Kostyl
    {
        /// <summary>
        /// While false, status changes are not shown.
        /// </summary>
        public static volatile bool ShowCurrentStatus = true;

        public static void SetSyncThreadStatus(SyncThreadStatus status)
        {
            if (!ShowCurrentStatus)
                return;
            SettingsForm form = SettingsForm.Instance;
            form.Dispatcher.BeginInvoke(new Action(() => form.ShowStatus(status)));
        }

        public static void ClearChannelsSubMenu()
        {
            SettingsForm form = SettingsForm.Instance;
            form.Dispatcher.BeginInvoke(new Action(form.ClearChannelsSubMenu));
        }
    }
}
