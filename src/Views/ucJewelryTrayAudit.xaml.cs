/*
 * Shows the stock that should sit in a chosen location as a grid, runs a timed RFID sweep and
 * reconciles the tags it heard against that list. Locations and stock batches are read from the
 * database into _locations and _allStockBatches. ApplyLocationFilter copies the batches for the
 * selected location into _displayItems, which feeds the grid. After a sweep, each shown row is
 * marked present or missing, and scanned stock from other locations is appended as misplaced rows.
 * The constructor loads locations before stock because the fallback stock load and the filter both
 * read the location list and its selection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Business.Data.Common;
using DevExpress.Xpf.Core;
using Dapper;
using RfidJewellery.Core;
using RfidJewellery.Drivers;
using RfidJewellery.Services;

namespace RfidJewellery.Views
{
    public partial class ucJewelryTrayAudit : UserControl
    {
        /// <summary>
        /// Entry Id 0 is the "all locations" choice; every filter treats a location id of 0 as no
        /// filter.
        /// </summary>
        private List<LocationItemOption> _locations = new List<LocationItemOption>();
        /// <summary>
        /// Batches for every location, unfiltered; the source for both the shown rows and the
        /// misplaced lookup, and rebuilt only by LoadRealInventoryTray.
        /// </summary>
        private List<TrayAuditRowViewModel> _allStockBatches = new List<TrayAuditRowViewModel>();
        /// <summary>
        /// The grid's item source; its rows are separate copies, so status changes made by a sweep
        /// never touch _allStockBatches.
        /// </summary>
        private List<TrayAuditRowViewModel> _displayItems = new List<TrayAuditRowViewModel>();

        /// <summary>
        /// Locations must load first: the fallback stock load takes location names from _locations,
        /// and the filter reads the combo selection that LoadLocations sets.
        /// </summary>
        public ucJewelryTrayAudit()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);
            LoadLocations();
            LoadRealInventoryTray();
        }

        private void LoadLocations()
        {
            _locations.Clear();
            // Id 0 cannot collide with a real row only if database ids start above zero; the
            // filters rely on 0 meaning every location.
            _locations.Add(new LocationItemOption { Id = 0, Name = "🌐 All Locations / Full Vault" });

            try
            {
                using (System.Data.Common.DbConnection cn = DBHelper.Instance.GetNewConnection())
                {
                    // Deleted locations are left out, so stock still pointing at one appears only
                    // under "All".
                    var rows = cn.Query("SELECT Id, ifnull(name,'') AS Name FROM Locations WHERE ifnull(is_deleted, 0) = 0 ORDER BY name");
                    foreach (var row in rows)
                    {
                        _locations.Add(new LocationItemOption
                        {
                            Id = Convert.ToInt64(row.Id),
                            Name = Convert.ToString(row.Name)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the list still holds the "All" entry, so the combo and the full-vault
                // audit stay usable.
                MessageBox.Show("Could not load locations: " + ex.Message, "Inventory Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Clearing first makes the combo rebind, since the same list instance is assigned
            // again.
            cmbLocations.ItemsSource = null;
            cmbLocations.ItemsSource = _locations;
            // Index 0 is always the "All" entry added above.
            cmbLocations.SelectedIndex = 0;
        }

        private void LoadRealInventoryTray()
        {
            // Cleared first so a refresh replaces the rows rather than adding to them.
            _allStockBatches.Clear();

            try
            {
                using (System.Data.Common.DbConnection cn = DBHelper.Instance.GetNewConnection())
                {
                    // Query actual stock register with balance
                    string sql = @"
                        SELECT 
                            sr.Item_Id AS ItemId,
                            ifnull(i.name, '') AS ItemName,
                            ifnull(i.code, '') AS ItemCode,
                            ifnull(sr.batch_no, '') AS BatchNo,
                            ifnull(sr.fld1, '') AS Huid,
                            ifnull(sr.fld4, 0.0) AS NetWeight,
                            ifnull(sr.Loc_Id, ifnull(i.default_Loc_Id, 1)) AS LocId,
                            ifnull(l.name, 'Primary') AS LocationName,
                            ifnull(i.avg_wt, 0.0) AS GrossWeight,
                            SUM(CASE WHEN sr.type='I' THEN sr.qty ELSE -sr.qty END) AS AvailableQty
                        FROM Stock_register sr
                        INNER JOIN Items i ON sr.Item_Id = i.Id
                        LEFT JOIN Locations l ON sr.Loc_Id = l.Id
                        WHERE ifnull(i.is_deleted, 0) = 0
                        GROUP BY sr.Item_Id, sr.batch_no, sr.Loc_Id
                        HAVING AvailableQty > 0
                        ORDER BY l.name, i.name";

                    // The query nets the register per item, batch and location: type 'I' rows add
                    // their qty and every other type subtracts it, so receipts of 3 and an issue
                    // of 1 give 2 available. HAVING keeps only batches with a positive balance. A
                    // null location falls back to the item's default location, then to 1.
                    var rows = cn.Query(sql).ToList();

                    // An empty balance result switches to the preset list built from the Items
                    // table below.
                    if (rows != null && rows.Count > 0)
                    {
                        foreach (var row in rows)
                        {
                            long itemId = Convert.ToInt64(row.ItemId);
                            string itemCode = Convert.ToString(row.ItemCode);
                            string itemName = Convert.ToString(row.ItemName);
                            string batchNo = Convert.ToString(row.BatchNo);
                            string huid = Convert.ToString(row.Huid);
                            decimal netWeight = Convert.ToDecimal(row.NetWeight);
                            long locId = Convert.ToInt64(row.LocId);
                            string locationName = Convert.ToString(row.LocationName);
                            decimal grossWeight = Convert.ToDecimal(row.GrossWeight);
                            decimal availableQty = Convert.ToDecimal(row.AvailableQty);

                            // Blank values get defaults. A blank code becomes "JWL-" plus the id.
                            // A blank HUID is built from id + 1000 in five hex digits, so id 5
                            // gives 1005 and "H003ED". Each weight falls back to the other one and
                            // then to 4.500. ExpectedEpc is encoded from the item id, cast to int,
                            // with fixed other arguments, so every batch of one item expects the
                            // same EPC.
                            _allStockBatches.Add(new TrayAuditRowViewModel
                            {
                                ItemId = itemId,
                                ItemCode = !string.IsNullOrWhiteSpace(itemCode) ? itemCode : $"JWL-{itemId}",
                                ItemName = itemName,
                                BatchNo = batchNo,
                                Huid = !string.IsNullOrWhiteSpace(huid) ? huid : $"H{(itemId + 1000):X5}",
                                NetWeight = netWeight > 0m ? netWeight : grossWeight > 0m ? grossWeight : 4.500m,
                                GrossWeight = grossWeight > 0m ? grossWeight : netWeight > 0m ? netWeight : 4.500m,
                                LocId = locId,
                                LocationName = !string.IsNullOrWhiteSpace(locationName) ? locationName : "Primary",
                                AvailableQty = availableQty,
                                ExpectedEpc = Sgtin96Encoder.Encode(8901234L, (int)itemId, 1L)
                            });
                        }
                    }
                    else
                    {
                        // If stock is totally empty, load some raw items from Items table as fallback presets so the user can run audit immediately!
                        var fallback = cn.Query("SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, ifnull(fld1,'') AS Huid, ifnull(avg_wt, 0.0) AS Weight, ifnull(default_Loc_Id, 1) AS LocId FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY name LIMIT 24");
                        // One row per item, at most 24, each with quantity 1 and a batch number
                        // made from the id padded to four digits, so id 7 gives "BCH-0007".
                        foreach (var row in fallback)
                        {
                            long itemId = Convert.ToInt64(row.Id);
                            string itemCode = Convert.ToString(row.Code);
                            string itemName = Convert.ToString(row.Name);
                            string huid = Convert.ToString(row.Huid);
                            decimal weight = Convert.ToDecimal(row.Weight);
                            long locId = Convert.ToInt64(row.LocId);

                            // The name comes from the already loaded _locations; an id that is not
                            // there, including the default 1 if no such location exists, shows as
                            // "Primary".
                            var matchedLoc = _locations.FirstOrDefault(l => l.Id == locId);

                            _allStockBatches.Add(new TrayAuditRowViewModel
                            {
                                ItemId = itemId,
                                ItemCode = !string.IsNullOrWhiteSpace(itemCode) ? itemCode : $"JWL-{itemId}",
                                ItemName = itemName,
                                BatchNo = $"BCH-{itemId:D4}",
                                Huid = !string.IsNullOrWhiteSpace(huid) ? huid : $"H{(itemId + 1000):X5}",
                                GrossWeight = weight > 0m ? weight : 4.500m,
                                NetWeight = weight > 0m ? weight : 4.500m,
                                LocId = locId,
                                LocationName = matchedLoc != null ? matchedLoc.Name : "Primary",
                                AvailableQty = 1m,
                                ExpectedEpc = Sgtin96Encoder.Encode(8901234L, (int)itemId, 1L)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in the list and are still shown by the
                // filter below.
                MessageBox.Show("Could not load stock items: " + ex.Message, "Inventory Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Runs on success and on failure, so the grid and counters always match what was
            // loaded.
            ApplyLocationFilter();
        }

        private void ApplyLocationFilter()
        {
            // With no selection the filter falls back to all locations.
            long selectedLocId = 0;
            var loc = cmbLocations.SelectedItem as LocationItemOption;
            if (loc != null) selectedLocId = loc.Id;

            _displayItems.Clear();

            // For "All" the full list is used as it is; either way the rows are copied below, so
            // no source row is shared with the grid.
            var filtered = selectedLocId == 0 
                ? _allStockBatches 
                : _allStockBatches.Where(i => i.LocId == selectedLocId).ToList();

            // Slots are numbered from 1 in the query's order within the filtered set.
            int slot = 1;
            foreach (var item in filtered)
            {
                // New row objects reset every status to pending and discard misplaced rows from an
                // earlier sweep.
                _displayItems.Add(new TrayAuditRowViewModel
                {
                    SlotIndex = slot++,
                    StatusText = "⏳ Pending Sweep",
                    ItemId = item.ItemId,
                    ItemCode = item.ItemCode,
                    BatchNo = item.BatchNo,
                    ItemName = item.ItemName,
                    LocId = item.LocId,
                    LocationName = item.LocationName,
                    Huid = item.Huid,
                    GrossWeight = item.GrossWeight,
                    NetWeight = item.NetWeight,
                    AvailableQty = item.AvailableQty,
                    ExpectedEpc = item.ExpectedEpc
                });
            }

            // Clear cached items and reset the source to force DevExpress GridControl to reload
            grdAuditItems.ItemsSource = null;
            // Assigned after the null reset so the grid picks up the rebuilt list.
            grdAuditItems.ItemsSource = _displayItems;
            
            // The missing counter starts equal to the expected count, shown as pending until a
            // sweep reconciles them.
            lblExpectedCount.Text = $"{_displayItems.Count} Items";
            lblScannedCount.Text = "0 Scanned";
            lblPresentCount.Text = "0 Present";
            lblMissingCount.Text = $"{_displayItems.Count} Pending";
            lblMisplacedCount.Text = "0 Misplaced";
            lblDuration.Text = "—";
        }

        /// <summary>
        /// Re-filtering also wipes any sweep results shown for the previous location.
        /// </summary>
        private void CmbLocations_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            ApplyLocationFilter();
        }

        private void BtnRefreshStock_Click(object sender, RoutedEventArgs e)
        {
            // Reloads from the database, then re-filters through the call at the end of
            // LoadRealInventoryTray.
            LoadRealInventoryTray();
        }

        private async void BtnSweep_Click(object sender, RoutedEventArgs e)
        {
            // Blocks only when there is no stock at all; an empty location with stock elsewhere
            // still sweeps, so pieces from other locations can be reported as misplaced.
            if (_displayItems.Count == 0 && _allStockBatches.Count == 0)
            {
                MessageBox.Show("No stock items found in selected location. Please create items / add stock first.", "Empty Location", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var reader = RfidReaderManager.Instance.ActiveReader;
            // A missing reader and a reader in any state other than Connected both stop the sweep
            // before anything is subscribed.
            bool isReaderConnected = reader != null && reader.State == ReaderConnectionState.Connected;

            if (!isReaderConnected)
            {
                MessageBox.Show(
                    "RFID Reader is not connected.\n\nPlease connect your RFID antenna in Settings (or specify the active COM port) to perform a live RFID audit sweep.",
                    "RFID Reader Offline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // EPCs, HUIDs and item codes share one case-insensitive set, so a row counts as found
            // when any of its three identifiers was read.
            HashSet<string> scannedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The tags themselves, one entry per EPC, for the scanned count.
            HashSet<string> scannedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Stopwatch sw = Stopwatch.StartNew();
            lblDuration.Text = "⏳ Scanning...";
            lblMissingCount.Text = "Scanning...";

            // Blank identifiers are skipped so that empty strings never enter the sets; values are
            // trimmed to match the trimmed row fields.
            EventHandler<TagReadEvent> onTag = (s, tag) =>
            {
                if (tag != null)
                {
                    if (!string.IsNullOrWhiteSpace(tag.Epc)) scannedKeys.Add(tag.Epc.Trim());
                    if (!string.IsNullOrWhiteSpace(tag.Epc)) scannedTags.Add(tag.Epc.Trim());
                    if (!string.IsNullOrWhiteSpace(tag.Huid)) scannedKeys.Add(tag.Huid.Trim());
                    if (!string.IsNullOrWhiteSpace(tag.ItemCode)) scannedKeys.Add(tag.ItemCode.Trim());
                }
            };

            // Subscribed before inventory starts so tags reported at once are not lost; the
            // finally block detaches it.
            reader.TagDiscovered += onTag;

            try
            {
                // A false return is turned into an exception so it takes the same failure path as
                // a reader error.
                if (!await reader.StartInventoryAsync())
                    throw new InvalidOperationException("The reader did not start inventory.");
                // The sweep length is a fixed window; tags reported after StopInventoryAsync are
                // not counted because the handler is removed in finally.
                await Task.Delay(1500); // Sweep duration 1.5 seconds
                await reader.StopInventoryAsync();
            }
            catch (Exception ex)
            {
                // A sweep the reader failed is not reconciled, so no piece is reported missing
                // on a partial scan.
                lblDuration.Text = "—";
                lblMissingCount.Text = "Sweep failed";
                MessageBox.Show("The audit sweep failed: " + ex.Message, "RFID Reader Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                // Runs on the catch's return as well, so the handler is detached and the stopwatch
                // stopped on every path.
                reader.TagDiscovered -= onTag;
                sw.Stop();
            }

            // POST-SWEEP ANALYSIS & RECONCILIATION
            var loc = cmbLocations.SelectedItem as LocationItemOption;
            // The location is read after the sweep, so a selection changed while scanning decides
            // which rows are expected.
            long selectedLocId = loc != null ? loc.Id : 0;

            int presentCount = 0;
            int missingCount = 0;
            int misplacedCount = 0;

            // Misplaced rows that an earlier sweep appended belong to other locations; they are
            // dropped so that only this location's stock is expected.
            if (selectedLocId > 0) _displayItems.RemoveAll(i => i.LocId != selectedLocId);

            // Holds the same object references as _allStockBatches, letting step 2 skip batches
            // already accounted for.
            HashSet<TrayAuditRowViewModel> matchedAllStock = new HashSet<TrayAuditRowViewModel>();

            // 1. Analyze expected items in current tray view
            foreach (var item in _displayItems)
            {
                // A row with ExpectedEpc "E1" and HUID "H2" is present if either was heard, or its
                // item code; a null field becomes "", which never matches because blanks are never
                // added.
                bool isPresent = scannedKeys.Contains(item.ExpectedEpc?.Trim() ?? "") ||
                                 scannedKeys.Contains(item.Huid?.Trim() ?? "") ||
                                 scannedKeys.Contains(item.ItemCode?.Trim() ?? "");

                if (isPresent)
                {
                    item.StatusText = "✅ Present";
                    presentCount++;

                    // Matches on item and batch only, not location, so every location's batch of
                    // this piece is recorded and none of them is listed as misplaced.
                    foreach (var match in _allStockBatches.Where(x => x.ItemId == item.ItemId && x.BatchNo == item.BatchNo))
                        matchedAllStock.Add(match);
                }
                else
                {
                    item.StatusText = "❌ MISSING";
                    missingCount++;
                }
            }

            // 2. Check for misplaced items! (Scanned tags that belong to OTHER locations)
            if (selectedLocId > 0)
            {
                // Collected separately so _displayItems is not changed while its count is used for
                // slot numbers.
                List<TrayAuditRowViewModel> extraScannedItems = new List<TrayAuditRowViewModel>();

                foreach (var stockItem in _allStockBatches)
                {
                    // Batches of the selected location are already judged in step 1.
                    if (stockItem.LocId == selectedLocId) continue;
                    if (matchedAllStock.Contains(stockItem)) continue;

                    bool wasScanned = scannedKeys.Contains(stockItem.ExpectedEpc?.Trim() ?? "") ||
                                      scannedKeys.Contains(stockItem.Huid?.Trim() ?? "") ||
                                      scannedKeys.Contains(stockItem.ItemCode?.Trim() ?? "");

                    if (wasScanned)
                    {
                        misplacedCount++;
                        // Slots continue after the existing rows: with 10 shown rows, the first
                        // misplaced row gets 11 and the second 12.
                        extraScannedItems.Add(new TrayAuditRowViewModel
                        {
                            SlotIndex = _displayItems.Count + extraScannedItems.Count + 1,
                            StatusText = "⚠️ Misplaced (Belongs to: " + stockItem.LocationName + ")",
                            ItemId = stockItem.ItemId,
                            ItemCode = stockItem.ItemCode,
                            BatchNo = stockItem.BatchNo,
                            ItemName = stockItem.ItemName,
                            LocId = stockItem.LocId,
                            LocationName = stockItem.LocationName,
                            Huid = stockItem.Huid,
                            GrossWeight = stockItem.GrossWeight,
                            NetWeight = stockItem.NetWeight,
                            AvailableQty = stockItem.AvailableQty,
                            ExpectedEpc = stockItem.ExpectedEpc
                        });
                    }
                }

                if (extraScannedItems.Count > 0)
                {
                    // Misplaced rows are appended to the shown list; the next sweep drops them
                    // again, and Reset or a location change rebuilds the list from stock.
                    foreach (var extra in extraScannedItems) _displayItems.Add(extra);
                }
            }

            // Rows were changed in place and the list grew without a new source, so the grid is
            // told to redraw.
            grdAuditItems.RefreshData();

            // Update dashboard
            lblScannedCount.Text = $"{scannedTags.Count} Scanned";
            // The scanned counter counts distinct EPCs only, so HUIDs and codes reported with a
            // tag do not raise it.
            lblPresentCount.Text = $"{presentCount} Present";
            lblMissingCount.Text = missingCount == 0 ? "0 Missing" : $"❌ {missingCount} Missing";
            lblMisplacedCount.Text = misplacedCount == 0 ? "0 Misplaced" : $"⚠️ {misplacedCount} Misplaced";
            // Elapsed time includes start and stop of inventory as well as the fixed wait.
            lblDuration.Text = $"{sw.Elapsed.TotalSeconds:F1}s";

            // Under "All Locations" step 2 is skipped, so misplaced stays 0 and only missing rows
            // can fail the audit.
            if (missingCount == 0 && misplacedCount == 0)
            {
                MessageBox.Show(
                    $"✅ Vault / Tray Audit Complete!\n\nAll {presentCount} expected items verified in {sw.Elapsed.TotalSeconds:F1}s.\n0 missing pieces and 0 misplaced pieces detected.",
                    "Audit Reconciliation Passed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    $"⚠️ Vault / Tray Audit Discrepancy!\n\n" +
                    $"• Present: {presentCount}\n" +
                    $"• Missing: {missingCount}\n" +
                    $"• Misplaced (From other locations): {misplacedCount}\n\n" +
                    $"Please inspect the highlighted rows in the grid.",
                    "Audit Discrepancy Detected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the shown rows from the cached stock without reading the database, resetting
        /// statuses and dropping misplaced rows.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            ApplyLocationFilter();
        }
    }
}
