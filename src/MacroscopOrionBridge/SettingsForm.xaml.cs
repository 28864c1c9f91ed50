/*
 * Fills the window's channel list and the channels submenu once the configuration arrives, shows
 * the sync thread's status and saves the settings when the window closes. Calls from other threads
 * are posted onto the window's dispatcher. The settings lists are read under a lock on
 * MacroscopIds, which the sync thread's event handler also takes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// The program's window: the settings page, the channels submenu and the sync thread's status.
    /// </summary>
    public partial class SettingsForm
    {
        public static SettingsForm Instance;

        public SettingsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists every channel of the settings on the page, and the linked ones in the channels
        /// submenu, each opening its monitor.
        /// </summary>
        public void OnConfigurationReceived()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ObservableCollection<ListViewItem> items = new ObservableCollection<ListViewItem>();
                // Clearing first keeps a repeated configuration from adding the linked channels to
                // the submenu a second time.
                ClearChannelsSubMenu();
                lock (Settings.Instance.MacroscopIds)
                {
                    for (int i = 0; i < Settings.Instance.MacroscopIds.Count; i++)
                    {
                        Guid id = Settings.Instance.MacroscopIds[i];
                        // The channel is looked up without a null check, so every channel in the
                        // settings is expected in the received configuration.
                        string name = ClientContext.ClientCmnConfig.ChannelsConfig.GetChannel(id).Name;
                        items.Add(new ListViewItem { Tag = id, Content = name });
                        if (Settings.Instance.OrionIds[i] == -1)
                            continue;
                        MenuItem menuItem = new MenuItem { Header = name };
                        // id is declared inside the loop, so each menu item captures its own
                        // channel rather than the last one.
                        menuItem.Click += delegate { SyncThread.Instance.CreateAndShowMonitor(id, false); };
                        channelsMenuItem.Items.Add(menuItem);
                    }
                }
                settingsPage.ChannelsListView.ItemsSource = items;
            }), SDKCommon.DefaultPluginDispatcherPriority);
        }

        public void ShowStatus(SyncThreadStatus status)
        {
            statusTextBlock.Text = status.ToString();
        }

        public void ClearChannelsSubMenu()
        {
            channelsMenuItem.Items.Clear();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            settingsPage.Dispose();
            // Settings are saved after the page is disposed, on every close, whether or not they
            // were changed.
            Settings.Instance.SaveSettings();
        }
    }
}
