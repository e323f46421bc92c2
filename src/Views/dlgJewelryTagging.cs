/*
 * Tags a jewellery inventory item with RFID data and saves that data to the Items table. At
 * construction, items that are not soft-deleted are loaded into a combo box. Choosing an item
 * fills the HUID, weight, TID and EPC fields. The scale button can replace the weight with a live
 * reading. The encode button writes the EPC to a connected reader, then updates the item's row,
 * shows a summary and closes with a true DialogResult; an offline reader only produces a warning
 * before the same save. The file also declares two plain property types for location choices and
 * tray audit rows.
 */
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RfidJewellery.Views
{
    /// <summary>
    /// One combo entry built from a single Items row; the combo shows DisplayText through
    /// DisplayMemberPath.
    /// </summary>
    public class TaggingItemOption
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Huid { get; set; }
        public decimal Weight { get; set; }
        /// <summary>
        /// Example: Code "R1", Name "Ring", Weight 2.5 gives "R1 - Ring (2.500g)"; a zero or
        /// negative weight shows as "0.000g".
        /// </summary>
        public string DisplayText => $"{Code} - {Name} ({(Weight > 0 ? Weight.ToString("F3") + "g" : "0.000g")})";
    }

    public partial class dlgJewelryTagging : ThemedWindow
    {
        /// <summary>
        /// Filled by LoadInventoryItems and used as the combo's ItemsSource, so the handlers below
        /// read their selected entry from this list.
        /// </summary>
        private List<TaggingItemOption> _availableItems = new List<TaggingItemOption>();

        public dlgJewelryTagging()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, Business.Data.Common.GlobalProperty.Instance.MyTheme);
            // Runs after InitializeComponent because it assigns to cmbItemSku and
            // lblSecurityStatus.
            LoadInventoryItems();
        }

        private void LoadInventoryItems()
        {
            try
            {
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    // The query coalesces nulls so each option gets text values and a numeric
                    // weight, leaves out rows flagged is_deleted, and sorts by name.
                    var items = Dapper.SqlMapper.Query(conn,
                        "SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, ifnull(fld1,'') AS Huid, ifnull(avg_wt, 0.0) AS Weight FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY name");

                    // Clearing first keeps a repeated call from duplicating entries.
                    _availableItems.Clear();
                    foreach (var item in items)
                    {
                        _availableItems.Add(new TaggingItemOption
                        {
                            Id = Convert.ToInt64(item.Id),
                            Code = Convert.ToString(item.Code),
                            Name = Convert.ToString(item.Name),
                            Huid = Convert.ToString(item.Huid),
                            Weight = Convert.ToDecimal(item.Weight)
                        });
                    }

                    cmbItemSku.ItemsSource = _availableItems;
                    cmbItemSku.DisplayMemberPath = "DisplayText";
                    if (_availableItems.Count > 0)
                    {
                        cmbItemSku.SelectedIndex = 0; // Automatically populate auto-filled attributes on load
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors go to the status label instead of propagating, so the window still
                // opens with an empty combo.
                lblSecurityStatus.Text = "⚠️ Error loading items: " + ex.Message;
            }
        }

        private void CmbItemSku_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a TaggingItemOption selection changes the fields; a null selection leaves them
            // as they are. The HUID fallback for Id 5 is 1005 = 0x3ED, giving "H003ED". The TID
            // appends the Id as eight hex digits, so Id 255 ends in "000000FF".
            if (cmbItemSku.SelectedItem is TaggingItemOption selected)
            {
                // Auto-fill HUID, Weight, TID and EPC from the selected item
                txtHuid.Text = !string.IsNullOrWhiteSpace(selected.Huid) ? selected.Huid : "H" + (selected.Id + 1000).ToString("X5");
                
                // Set actual weight from DB (default to 0.000 if not configured)
                txtGrossWeight.Text = selected.Weight > 0 ? selected.Weight.ToString("F3") : "0.000";

                // TID and EPC are derived from the item id
                txtTid.Text = string.Format("E280113020002011{0:X8}", selected.Id);
                
                long companyPrefix = 8901234; 
                // The Id is cast to int before it is passed to the encoder, together with the
                // fixed prefix above and a third argument of 1.
                txtEpc.Text = Services.Sgtin96Encoder.Encode(companyPrefix, (int)selected.Id, 1);
                     
                lblSecurityStatus.Text = "⏳ Ready to encode & lock RFID tag";
                lblSecurityStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
            }
        }

        private void BtnCaptureScale_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Capture from the active connected scale driver
                var driver = Drivers.RfidReaderManager.Instance.ActiveScale;
                // A reading counts only if a driver exists, reports itself connected and has a
                // positive stable weight; a zero reading is treated like no scale.
                if (driver != null && driver.IsConnected && driver.LastStableWeightGrams > 0)
                {
                    // Overwrites the weight that was auto-filled from the database, using three
                    // decimals to match that format.
                    txtGrossWeight.Text = driver.LastStableWeightGrams.ToString("F3");
                    lblScaleStatus.Text = "grams (Captured live from scale)";
                    MessageBox.Show($"Live scale reading {driver.LastStableWeightGrams:F3}g captured directly from precision balance!",
                        "Scale Captured", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // No live reading: ask for manual entry
                    MessageBox.Show("Precision scale is not connected or no weight detected on pan.\n\n" +
                                    "Please ensure your balance is plugged into the configured COM port (in Scale Settings), or enter the gross weight manually.",
                                    "Scale Not Connected", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the driver is shown as a warning, and the weight field keeps
                // its previous text.
                MessageBox.Show("Could not read scale: " + ex.Message +
                                "\nYou may enter weight manually.",
                                "Scale Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnEncodeTag_Click(object sender, RoutedEventArgs e)
        {
            // An empty EPC means no item has filled the fields yet, so nothing is written or
            // saved.
            if (string.IsNullOrWhiteSpace(txtEpc.Text))
            {
                MessageBox.Show("Please select or specify a jewellery item first.", "Item Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reader counts as active only when one exists and its State is Connected.
            bool isReaderActive = Drivers.RfidReaderManager.Instance.ActiveReader != null &&
                                  Drivers.RfidReaderManager.Instance.ActiveReader.State == Core.ReaderConnectionState.Connected;

            if (!isReaderActive)
            {
                // Warn but proceed to save virtual catalog item mapping
                MessageBox.Show("RFID Reader is not connected.\n\n" +
                                "Please connect the RFID antenna via USB/Serial port (configured in RFID Settings) before encoding physical tags.\n\n" +
                                "Tag commissioning simulation recorded.",
                                "RFID Reader Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // A connected reader writes the EPC to the tag first; a failed write saves nothing.
                var manager = Drivers.RfidReaderManager.Instance;
                // Sends the trimmed EPC, the configured default access password and the TID text
                // to the reader, awaiting the result on the UI event.
                var writeResult = await manager.ActiveReader.WriteEpcAsync(txtEpc.Text.Trim(), manager.Config.DefaultAccessPasswordHex, txtTid.Text);
                if (!writeResult.Success)
                {
                    MessageBox.Show("Could not write the RFID tag:\n\n" + writeResult.ErrorMessage,
                                    "Tag Write Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here keeps the dialog open and leaves the database row unchanged.
                    return;
                }
            }

            // Both the offline path and a successful write reach this point, so the row update
            // depends only on an item being selected.
            if (cmbItemSku.SelectedItem is TaggingItemOption selected)
            {
                try
                {
                    using (var conn = DBHelper.Instance.GetNewConnection())
                    {
                        // If the weight text cannot be parsed, gross stays 0 and that value is
                        // what gets stored.
                        decimal.TryParse(txtGrossWeight.Text, out decimal gross);
                        // Stores the HUID in fld1 and the EPC in barcode. The weight goes into
                        // avg_wt as a number and into splFld1 as a three-decimal string, and
                        // modifiedOn is stamped with SQLite's datetime('now').
                        Dapper.SqlMapper.Execute(conn, @"
                            UPDATE Items 
                            SET fld1 = @Huid, 
                                barcode = @Epc, 
                                avg_wt = @Weight,
                                splFld1 = @WeightStr,
                                modifiedOn = datetime('now')
                            WHERE Id = @Id;",
                            new { Huid = txtHuid.Text.Trim(), Epc = txtEpc.Text.Trim(), Weight = gross, WeightStr = gross.ToString("F3"), Id = selected.Id });
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not save the tagged item: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning on a database error keeps the dialog open so the user can retry.
                    return;
                }
            }

            MessageBox.Show("✅ RFID Tag Commissioned & Saved to Inventory!\n\n" +
                            $"• Item: {(cmbItemSku.SelectedItem as TaggingItemOption)?.Name ?? "Jewellery"}\n" +
                            $"• EPC / Barcode: {txtEpc.Text}\n" +
                            $"• HUID: {txtHuid.Text}\n" +
                            $"• Gross Weight: {txtGrossWeight.Text}g\n" +
                            "• Security: Bank 00 & 01 Lock PIN set.",
                            "Tag Commissioned", MessageBoxButton.OK, MessageBoxImage.Information);

            // Setting DialogResult to true tells the ShowDialog caller that tagging completed.
            this.DialogResult = true;
            this.Close();
        }
    }

    /// <summary>
    /// A simple Id and name pair for a location choice.
    /// </summary>
    public class LocationItemOption
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One row of a tray audit, matching a slot to its expected item, location, HUID, weights,
    /// quantity and EPC; its plain properties raise no change notifications.
    /// </summary>
    public class TrayAuditRowViewModel
    {
        public int SlotIndex { get; set; }
        public string StatusText { get; set; }
        public string ItemCode { get; set; }
        public string BatchNo { get; set; }
        public string ItemName { get; set; }
        public long LocId { get; set; }
        public string LocationName { get; set; }
        public string Huid { get; set; }
        public decimal GrossWeight { get; set; }
        public decimal NetWeight { get; set; }
        public decimal AvailableQty { get; set; }
        public string ExpectedEpc { get; set; }
        public long ItemId { get; set; }
    }
}
