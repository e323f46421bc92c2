/*
 * Simulates EAS gate alarm events for a jewellery store. Each Simulate click shows the alert
 * banner and picks a random non-deleted item, or keeps built-in defaults. It then tries to attach
 * a CCTV snapshot path, puts the event at the top of an in-memory list shown in the grid, and
 * plays a system sound. Mute hides the banner and shows an acknowledgement message.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using DevExpress.Xpf.Core;
using Dapper;
using RfidJewellery.Services;
using Business.Data.Common;

namespace RfidJewellery.Views
{
    public partial class dlgJewelryEasGate : ThemedWindow
    {
        /// <summary>
        /// Lives only as long as the dialog, with the newest event at index 0.
        /// </summary>
        private List<EasGateEventViewModel> _events = new List<EasGateEventViewModel>();

        public dlgJewelryEasGate()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);
            // The banner starts hidden; only Simulate shows it and only Mute hides it.
            this.pnlAlertBanner.Visibility = Visibility.Collapsed;
        }

        private async void BtnSimulate_Click(object sender, RoutedEventArgs e)
        {
            this.pnlAlertBanner.Visibility = Visibility.Visible;

            // Simulate a gate exit event: pick a random active jewellery item from the DB and capture a snapshot
            string itemCode = "JWL-1001";
            string itemName = "Gold Jewellery Item";
            decimal grossWeight = 4.500m;
            // The fallback EPC is a fixed prefix plus the next event number as eight hex digits,
            // so with two events already listed it ends in 00000003.
            string epc = "3034257BF400B1C0" + (_events.Count + 1).ToString("X8");

            try
            {
                using (var db = DBHelper.Instance.GetNewConnection())
                {
                    var dbItem = db.QueryFirstOrDefault("SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, ifnull(avg_wt, 0.0) AS Weight FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY RANDOM() LIMIT 1");
                    // If no row is found or the query throws (swallowed below), the defaults above
                    // are used.
                    if (dbItem != null)
                    {
                        // A blank code falls back to the row id, so id 17 gives JWL-17.
                        itemCode = string.IsNullOrWhiteSpace((string)dbItem.Code) ? $"JWL-{dbItem.Id}" : (string)dbItem.Code;
                        itemName = (string)dbItem.Name;
                        // A zero or negative weight is replaced by 4.500.
                        grossWeight = Convert.ToDecimal(dbItem.Weight) > 0 ? Convert.ToDecimal(dbItem.Weight) : 4.500m;

                        // Encode EPC using SGTIN
                        epc = Sgtin96Encoder.Encode(8901234, Convert.ToInt32(dbItem.Id), 1);
                    }
                }
            }
            catch
            {
            }

            // Capture CCTV snapshot
            string snapshotFile = null;
            try
            {
                // If the capture throws, snapshotFile stays null.
                snapshotFile = await CctvSnapshotService.Instance.CaptureSnapshotAsync(itemCode, itemName);
            }
            catch
            {
            }

            var evt = new EasGateEventViewModel
            {
                TimeString = DateTime.Now.ToString("HH:mm:ss"),
                AlertType = "🚨 UNPAID ITEM",
                ItemCode = itemCode,
                ItemName = itemName,
                GrossWeight = grossWeight,
                Epc = epc,
                SnapshotPath = snapshotFile
            };

            this._events.Insert(0, evt);
            // Setting the source to null first makes the grid rebind, since a List raises no
            // change notifications.
            this.grdGateEvents.ItemsSource = null;
            this.grdGateEvents.ItemsSource = _events;

            SystemSounds.Hand.Play();
        }

        private void BtnMute_Click(object sender, RoutedEventArgs e)
        {
            this.pnlAlertBanner.Visibility = Visibility.Collapsed;
            MessageBox.Show("Siren relay reset and alert acknowledged by store security manager.", "Alert Reset", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
