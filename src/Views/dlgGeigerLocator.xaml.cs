/*
 * Works as a handheld finder: it loads undeleted items into a combo box, and Start takes the
 * chosen item as the target, subscribes to the active reader's tag reads and starts inventory.
 * Each matching read turns its signal strength into a percentage shown on the gauge. Stop
 * unsubscribes, stops inventory and closes the window. The _isTracking flag, set by Start and
 * cleared by Stop or a failed start, decides whether reads arriving on the reader's thread are
 * used at all.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using Dapper;
using RfidJewellery.Core;
using RfidJewellery.Drivers;
using RfidJewellery.Services;

namespace RfidJewellery.Views
{
    public partial class dlgGeigerLocator : ThemedWindow
    {
        private List<TaggingItemOption> _items = new List<TaggingItemOption>();
        private GeigerLocatorService _geigerService = new GeigerLocatorService();
        
        private bool _isTracking = false;
        /// <summary>
        /// The target is taken on the UI thread by BtnStart_Click, since tag reads arrive on the
        /// reader's thread, where the combo box cannot be read.
        /// </summary>
        private TaggingItemOption _target;
        private string _targetHuid;
        private string _targetEpc;

        public dlgGeigerLocator()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, Business.Data.Common.GlobalProperty.Instance.MyTheme);
            LoadItems();
        }

        private void LoadItems()
        {
            try
            {
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    // The ifnull calls turn null columns into empty text or zero, so each Convert
                    // below gets a value.
                    var rows = conn.Query(@"SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, 
                                            ifnull(fld1,'') AS Huid, ifnull(avg_wt, 0.0) AS Weight 
                                            FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY name");
                    _items.Clear();
                    foreach (var r in rows)
                    {
                        _items.Add(new TaggingItemOption
                        {
                            Id = Convert.ToInt64(r.Id),
                            Code = Convert.ToString(r.Code),
                            Name = Convert.ToString(r.Name),
                            Huid = Convert.ToString(r.Huid),
                            Weight = Convert.ToDecimal(r.Weight)
                        });
                    }

                    // When the query fails, this binding is skipped and the combo box keeps
                    // whatever it had, with only the warning shown.
                    cmbTargetItem.ItemsSource = _items;
                    cmbTargetItem.DisplayMemberPath = "DisplayText";
                    if (_items.Count > 0)
                        cmbTargetItem.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load items: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CmbTargetItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This only resets the gauge; a running sweep keeps the target captured at Start until
            // Start is pressed again.
            prgProximity.Value = 0;
            lblProximityPct.Text = "0% (Ready to sweep)";
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (cmbTargetItem.SelectedItem == null)
            {
                MessageBox.Show("Please select a target jewellery piece first.", "Target Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _target = cmbTargetItem.SelectedItem as TaggingItemOption;
            _targetHuid = _target?.Huid?.Trim();
            // The expected EPC is built from fixed values and the item Id; the Id of 1 is used
            // only if the selection is not a TaggingItemOption.
            _targetEpc = Sgtin96Encoder.Encode(8901234, (int)(_target?.Id ?? 1), 1);

            var reader = RfidReaderManager.Instance.ActiveReader;
            bool isReaderConnected = (reader != null && reader.State == ReaderConnectionState.Connected);

            if (!isReaderConnected)
            {
                MessageBox.Show("RFID Reader is not connected.\n\nPlease connect your RFID wand reader on the configured COM port (in RFID Settings) to track item proximity.", 
                                "RFID Reader Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isTracking = true;
            lblProximityPct.Text = "🔍 Searching for tag signal...";

            // Subscribe to reader events
            reader.TagDiscovered -= Reader_TagDiscovered;
            reader.TagDiscovered += Reader_TagDiscovered;

            try
            {
                // The handler is attached before inventory starts, so the first reads are not
                // lost; a false return goes to the same cleanup as an exception.
                if (!await reader.StartInventoryAsync())
                    throw new InvalidOperationException("The reader did not start inventory.");
            }
            catch (Exception ex)
            {
                // A reader that does not start leaves the gauge ready for another try.
                _isTracking = false;
                reader.TagDiscovered -= Reader_TagDiscovered;
                lblProximityPct.Text = "0% (Ready to sweep)";
                MessageBox.Show("Could not start the reader: " + ex.Message, "RFID Reader Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Reader_TagDiscovered(object sender, TagReadEvent e)
        {
            // Reads still arriving after Stop or a failed start are dropped here.
            if (!_isTracking || e == null) return;

            // A read matches on EPC, on HUID only when the target has a non-blank HUID, or on item
            // code; all comparisons trim and ignore case.
            bool match = string.Equals(e.Epc?.Trim(), _targetEpc, StringComparison.OrdinalIgnoreCase)
                      || (!string.IsNullOrWhiteSpace(_targetHuid) && string.Equals(e.Huid?.Trim(), _targetHuid, StringComparison.OrdinalIgnoreCase))
                      || string.Equals(e.ItemCode?.Trim(), _target?.Code?.Trim(), StringComparison.OrdinalIgnoreCase);

            if (match)
            {
                // Map dBm to proximity (0% to 100%)
                // Typical signal strength: -80 dBm (far) to -30 dBm (touching)
                double pct = _geigerService.CalculateProximityPercent(e.Rssi, -80, -30);

                // Update gauge UI on Dispatcher thread
                this.Dispatcher.Invoke(() =>
                {
                    prgProximity.Value = pct;
                    lblProximityPct.Text = $"{pct:F0}% (Signal Strength: {e.Rssi:F1} dBm)";

                    // Every matching read above 60 percent beeps, so a steady strong signal beeps
                    // once per read.
                    if (pct > 60)
                    {
                        // Play audio cue on strong signal
                        System.Media.SystemSounds.Beep.Play();
                    }
                });
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before unsubscribing, so a read already in progress is ignored
            // by the guard in the handler.
            _isTracking = false;
            var reader = RfidReaderManager.Instance.ActiveReader;
            if (reader != null)
            {
                reader.TagDiscovered -= Reader_TagDiscovered;
                try
                {
                    // Errors thrown here are swallowed, so the gauge reset and the window close
                    // always go ahead.
                    reader.StopInventoryAsync();
                }
                catch { }
            }
            prgProximity.Value = 0;
            lblProximityPct.Text = "0% (Idle)";
            this.Close();
        }
    }
}
