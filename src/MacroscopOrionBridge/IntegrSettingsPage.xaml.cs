/*
 * Backs the bridge settings page: a live preview of the selected channel, the Orion number bound
 * to it, a name filter for the channel list, the bridge IP address and the record interval in
 * hours. The constructor builds the preview viewer and fills the address and hour boxes. Selecting
 * a channel then loads its Orion number, and editing that number writes it back into
 * Settings.Instance. OrionIds and MacroscopIds are used as parallel lists sharing one index, and
 * the handlers that touch them lock MacroscopIds. Dispose releases the viewer and has the sync
 * thread check its real-time channels.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ClientCmnConfig;
using Gardalor.GUI;
using Gardalor.GUI.TimeZones;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Gardalor.MacroscopOrionBridge
{
    /// <summary>
    /// Логика взаимодействия для IntegrSettingsPage.xaml
    /// </summary>
    public partial class IntegrSettingsPage : IDisposable
    {
        public RtViewer RtViewer;

        /// <summary>
        /// Full, unfiltered channel list, taken from ItemsSource the first time a non-empty filter
        /// runs; later filters search it and an empty filter puts it back, so it has to be saved
        /// before ItemsSource is replaced.
        /// </summary>
        private ObservableCollection<ListViewItem> itemsCollection;

        public IntegrSettingsPage()
        {
            InitializeComponent();

            if (RtViewer == null)
            {
                // NaN width and height leave the size to layout, so the viewer fills the preview
                // box inside a 5-pixel margin.
                RtViewer = new RtViewer {Margin = new Thickness(5, 5, 5, 5), Height = double.NaN, Width = double.NaN};
                var timeZoneSettingsProvider = new DummyTimeZoneSettingsProvider();

                RtViewer.Initialize(new RtViewerInitParams(timeZoneSettingsProvider));
                preViewBox.Content = RtViewer;

                RtViewer.UpdateLayout();
            }

            channelsListView.SelectedIndex = -1;

            ErrorAlreadyExistLabel.Content = null;

            IPAddress ipAddr;
            // A missing or unparsable stored address is replaced in the box by the host's first
            // IPv4 address; if the host has none, the box keeps its XAML text and nothing is
            // written to Settings here.
            if (string.IsNullOrEmpty(Settings.Instance.IpAddress) || !IPAddress.TryParse(Settings.Instance.IpAddress, out ipAddr))
            {
                try
                {
                    var ipHostInfo = Dns.GetHostAddresses(Dns.GetHostName());

                    if (ipHostInfo.Length != 0)
                    { 
                        var ipAddress = ipHostInfo.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);

                        if (ipAddress != null)
                        {
                            BridgeIPAddress.Text = ipAddress.ToString();
                        }
                    }
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.LogToDebugConsoleAndToExceptionFile(ex, "Error to determine the address");
                }
                
            }
            else
            {
                BridgeIPAddress.Text = Settings.Instance.IpAddress;
            }

            // Zero or negative intervals fall back to 24 h, 86,400,000 ms.
            if (Settings.Instance.RecordTimeIntervalMs < 1)
                Settings.Instance.RecordTimeIntervalMs = 24 * Common.OneHourInMs;
            
            // Shown in whole hours with integer division, e.g. 5,400,000 ms shows as 1; the change
            // handler is off meanwhile, so showing it does not store the truncated hours.
            tbRecordTime.TextChanged -= tbRecordTime_TextChanged;
            tbRecordTime.Text = (Settings.Instance.RecordTimeIntervalMs / Common.OneHourInMs).ToString(CultureInfo.InvariantCulture);
            tbRecordTime.TextChanged += tbRecordTime_TextChanged;
        }

        /// <summary>
        /// Disposes the viewer and drops the preview box reference, then lets the sync thread check
        /// the real-time channels that selection adds to its list.
        /// </summary>
        public void Dispose()
        {
            if (RtViewer != null)
            {
                RtViewer.Dispose();
                preViewBox = null;
            }
            SyncThread.Instance.CheckAndRemoveRTChannels();
        }

        /// <summary>
        /// Stores a typed Orion number for the selected channel. Text that does not parse is
        /// ignored, and -1 skips the duplicate check, so several channels may hold -1. Example:
        /// channel A holds 5 and the user types 5 for channel B; the label names A and B keeps its
        /// old number. On success the old number is replaced and SyncThread is told the channel,
        /// its old number and the new one.
        /// </summary>
        private void orionIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (channelsListView.SelectedValue == null)
            {
                return;
            }

            lock (Settings.Instance.MacroscopIds)
            {
                int newOrionId;
                var selected = (Guid)(channelsListView.SelectedValue as ListViewItem).Tag;
                // Assumes every listed channel's Guid is in MacroscopIds; the same index then
                // addresses its entry in OrionIds.
                var idIndex = Settings.Instance.MacroscopIds.IndexOf(selected);

                if (int.TryParse(orionIdTextBox.Text, out newOrionId) && channelsListView.SelectedIndex != -1)
                {
                    // проверка что такого номера Ориона еще нет в списке
                    if (newOrionId != -1)
                    {
                        var indexFoundBefore = Settings.Instance.OrionIds.IndexOf(newOrionId);
                        if (indexFoundBefore != -1 && Settings.Instance.MacroscopIds[indexFoundBefore] != selected)
                        {
                            ErrorAlreadyExistLabel.Content = string.Format("Ошибка, такой номер уже связан с другим каналом (\"{0}\")",
                                SyncThread.Instance.ChannelsList[Settings.Instance.MacroscopIds[indexFoundBefore]].Name);
                            return;
                        }
                    }

                    ErrorAlreadyExistLabel.Content = null;

                    // если проверка прошла - сохранить
                    var oldCameraId = Settings.Instance.OrionIds[idIndex];
                    // Since idIndex came from IndexOf(selected), oldChannelId is the selected
                    // channel itself.
                    var oldChannelId = Settings.Instance.MacroscopIds[idIndex];
                    Settings.Instance.OrionIds[idIndex] = newOrionId;
                    SyncThread.Instance.OnConnectorIsChanged(selected, oldChannelId, oldCameraId, newOrionId);
                }
            }
        }

        /// <summary>
        /// Makes sure the sync thread holds a real-time channel for the selection, created with
        /// true, then creates one with false for the preview. Failures there are logged, and the
        /// Orion number is still loaded.
        /// </summary>
        private void channelsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lock (Settings.Instance.MacroscopIds)
            {
                if (channelsListView.SelectedValue != null)
                {
                    var selected = (Guid)(channelsListView.SelectedValue as ListViewItem).Tag;
                    
                    try
                    {
                        lock (SyncThread.Instance.ChannelsList)
                        {
                            if (!SyncThread.Instance.ChannelsList.ContainsKey(selected))
                            {
                                var rt = MacroscopBridge.Instance.CreateRealTimeCameraChannel(selected, true);
                                SyncThread.Instance.ChannelsList.Add(selected, rt);
                            }
                        }
                        var rtChannel = MacroscopBridge.Instance.CreateRealTimeCameraChannel(selected, false);
                        RtViewer.GoToChannel(rtChannel.ChannelId);
                    }
                    catch (Exception ex)
                    {
                        Log.LogToDebugConsoleAndToExceptionFile(ex, string.Empty);
                    }

                    // Setting the text fires orionIdTextBox_TextChanged on this thread, which
                    // stores the same number again; its lock on MacroscopIds is re-entered, which
                    // Monitor allows for the owning thread.
                    orionIdTextBox.Text = Settings.Instance.OrionIds[Settings.Instance.MacroscopIds.IndexOf(selected)].ToString();
                }
                // Cleared on every selection change, deselection included.
                ErrorAlreadyExistLabel.Content = null;
            }
        }

        public ListView ChannelsListView
        {
            get { return channelsListView; }
        }


        /// <summary>
        /// Any visibility change, shown or hidden, clears the selection and the filter, and the
        /// empty filter then restores the full list if one was saved.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            channelsListView.SelectedIndex = -1;
            tbFilter.Text = string.Empty;
            bApplyFilter_Click(null, null);
        }

        /// <summary>
        /// Keeps items whose channel name from ChannelsConfig contains the filter, ignoring case;
        /// for example, "gate" keeps "Main Gate". If no full list has been saved yet, an empty
        /// filter keeps every item, because every name contains the empty string, and
        /// whitespace-only text is matched literally.
        /// </summary>
        private void bApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(tbFilter.Text) && itemsCollection != null)
            {
                channelsListView.ItemsSource = itemsCollection;
                return;
            }

            if (channelsListView.ItemsSource != null)
            {
                var collection = new ObservableCollection<ListViewItem>();

                var filteredText = tbFilter.Text.ToLower();
                // ItemsSource must be an ObservableCollection<ListViewItem>, or this cast throws.
                var originalCollection = (ObservableCollection<ListViewItem>)channelsListView.ItemsSource;

                if (itemsCollection != null)
                {
                    originalCollection = itemsCollection;
                }

                foreach (var item in originalCollection)
                {
                    if (ClientCmnConfig.ChannelsConfig.GetChannel((Guid)item.Tag).Name.ToLower().Contains(filteredText))
                    {
                        collection.Add(item);
                    }
                }

                if (itemsCollection == null)
                {
                    itemsCollection = (ObservableCollection<ListViewItem>)channelsListView.ItemsSource;
                }

                channelsListView.ItemsSource = collection;
            }
        }

        private void tbRecordTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            int intValue;
            // Hours are stored as ms, e.g. 2 becomes 7,200,000; a value above 596 would overflow
            // int and is ignored like text that does not parse.
            if (int.TryParse(tbRecordTime.Text, out intValue) && intValue <= int.MaxValue / Common.OneHourInMs)
            {
                // Zero and negative hours pass the check and are stored as they are; for example,
                // -1 gives -3,600,000. The constructor turns such values into 24 h the next time
                // the page is built.
                Settings.Instance.RecordTimeIntervalMs = intValue * Common.OneHourInMs;
            }
        }
    }
}
