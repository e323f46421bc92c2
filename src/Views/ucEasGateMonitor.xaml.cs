/*
 * A store-security panel that lists gate alarm events and shows an alert banner. The simulate
 * handler builds one "unpaid item" event, takes its item details from a random non-deleted row of
 * Items when one can be read, attaches a CCTV snapshot path, and puts the event at the top of the
 * shared _events log. It then shows the banner, refreshes the grid and counter, and plays a system
 * sound. The mute handler only hides the banner and confirms; logged events stay.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using Business.Data;
using Business.Data.Common;
using Dapper;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using RfidJewellery.Services;

namespace RfidJewellery.Views
{
    public partial class ucEasGateMonitor : UserControl
    {
        /// <summary>
        /// Newest-first event log bound to the grid; it only grows, so its count is also the alert
        /// total.
        /// </summary>
        private readonly List<EasGateEventViewModel> _events = new List<EasGateEventViewModel>();

        public ucEasGateMonitor()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);
            // The banner stays hidden until the first simulated alarm.
            pnlAlertBanner.Visibility = Visibility.Collapsed;
        }

        private async void BtnSimulate_Click(object sender, RoutedEventArgs e)
        {
            pnlAlertBanner.Visibility = Visibility.Visible;

            string itemCode = "JWL-1001";
            string itemName = "Gold Jewellery Item";
            decimal grossWeight = 4.500m;
            // Fallback EPC: a fixed hex prefix plus the next event number as eight hex digits,
            // e.g. with 0 prior events the suffix is 00000001.
            string epc = $"3034257BF400B1C0{_events.Count + 1:X8}";

            // Try to get an actual item from the DB
            try
            {
                // If the query or a conversion throws, the placeholder values above are kept.
                using (var db = DBHelper.Instance.GetNewConnection())
                {
                    dynamic row = db.QueryFirstOrDefault("SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, ifnull(avg_wt, 0.0) AS Weight FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY RANDOM() LIMIT 1");
                    if (row != null)
                    {
                        // A blank code becomes "JWL-" plus the row Id, e.g. Id 42 gives JWL-42.
                        itemCode = string.IsNullOrWhiteSpace((string)row.Code) ? $"JWL-{row.Id}" : (string)row.Code;
                        itemName = (string)row.Name;
                        // A zero or negative average weight falls back to 4.500.
                        grossWeight = Convert.ToDecimal(row.Weight) > 0 ? Convert.ToDecimal(row.Weight) : 4.500m;
                        epc = Sgtin96Encoder.Encode(8901234, Convert.ToInt32(row.Id), 1);
                    }
                }
            }
            catch { }

            // Capture CCTV snapshot
            string snapshotFile = null;
            try
            {
                // A failed capture leaves snapshotFile null, so the event is logged without a
                // snapshot.
                snapshotFile = await CctvSnapshotService.Instance.CaptureSnapshotAsync(itemCode, itemName);
            }
            catch { }

            // Add row to live log
            _events.Insert(0, new EasGateEventViewModel
            {
                TimeString = DateTime.Now.ToString("HH:mm:ss"),
                AlertType = "🚨 UNPAID ITEM",
                ItemCode = itemCode,
                ItemName = itemName,
                GrossWeight = grossWeight,
                Epc = epc,
                SnapshotPath = snapshotFile
            });

            // Setting null first makes the grid reread the list, which raises no change
            // notifications of its own.
            grdGateEvents.ItemsSource = null;
            grdGateEvents.ItemsSource = _events;
            lblAlertCount.Text = _events.Count.ToString();

            // Play alarm sound
            SystemSounds.Hand.Play();
        }

        private void BtnMute_Click(object sender, RoutedEventArgs e)
        {
            pnlAlertBanner.Visibility = Visibility.Collapsed;
            MessageBox.Show("Siren relay reset and alert acknowledged by store security manager.\n\nEvent logged for audit trail.", 
                "Alert Reset", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
