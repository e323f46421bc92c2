/*
 * Shows a grid of karigar labour totals for work orders within a date range, optionally for one
 * karigar, and lets the user export it or open a settlement dialog. Loading fills the karigar
 * combo first, and then the report reads the combo's selection and the two date pickers to build
 * one grouped query. The query's rows are turned into view-model rows in _rows, which is the
 * grid's ItemsSource. The export, filter and settle handlers all work from that shared list, and a
 * successful settlement reloads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Business.Data.Common;
using DevExpress.Xpf.Core;
using Dapper;
using Business.Data;
using DevExpress.Xpf.Grid;

namespace RfidJewellery.Views
{
    public partial class ucKarigarLaborReport : UserControl
    {
        /// <summary>
        /// The same list instance is cleared and refilled on every load, so the grid must be
        /// rebound after each load to see the change.
        /// </summary>
        private List<KarigarLaborRowViewModel> _rows = new List<KarigarLaborRowViewModel>();

        public ucKarigarLaborReport()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, Business.Data.Common.GlobalProperty.Instance.MyTheme);

            // The default range is the last 30 days. LoadReportData falls back to the same range
            // if a picker is cleared.
            dtFrom.SelectedDate = DateTime.Now.AddDays(-30);
            dtTo.SelectedDate = DateTime.Now;

            this.Loaded += UcKarigarLaborReport_Loaded;
        }

        private void UcKarigarLaborReport_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo must be filled before the report loads, because LoadReportData takes the
            // karigar filter from the combo's selected item.
            PopulateKarigarsList();
            LoadReportData();
        }

        private void PopulateKarigarsList()
        {
            try
            {
                using (var dbCon = DBHelper.Instance.GetNewConnection())
                {
                    // Only brokerage rows whose is_deleted is null or 0 are listed, sorted by
                    // name.
                    var karigars = dbCon.Query<Brokerage>("SELECT DISTINCT id as Id, name FROM Brokerage WHERE " + DBHelper.Instance.NullString + "(is_deleted, 0)=0 ORDER BY name").ToList();
                    // The combo is cleared only after the query succeeds, so a failed query leaves
                    // the previous items in place.
                    cmbKarigar.Items.Clear();

                    // The tag 0L marks "all". LoadReportData treats any id of 0 or less as no
                    // filter.
                    cmbKarigar.Items.Add(new ComboBoxItem { Content = "All Karigars", Tag = 0L, IsSelected = true });

                    foreach (var k in karigars)
                    {
                        cmbKarigar.Items.Add(new ComboBoxItem { Content = k.name, Tag = k.Id });
                    }
                }
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"Could not load karigars: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadReportData()
        {
            _rows.Clear();
            try
            {
                long karigarId = 0;
                var selectedItem = cmbKarigar.SelectedItem as ComboBoxItem;
                if (selectedItem != null && selectedItem.Tag != null)
                {
                    // A tag that does not parse leaves karigarId at 0, so the report covers all
                    // karigars.
                    long.TryParse(selectedItem.Tag.ToString(), out karigarId);
                }

                DateTime fromDate = dtFrom.SelectedDate ?? DateTime.Now.AddDays(-30);
                DateTime toDate = dtTo.SelectedDate ?? DateTime.Now;

                using (var dbCon = DBHelper.Instance.GetNewConnection())
                {
                    string karigarFilter = karigarId > 0 ? " AND wh.assembled_by = @karigarId" : "";
                    // The query returns one row per work order. The left joins keep work orders
                    // that have no karigar or no matching stock lines, and for those the sums come
                    // back null. Only stock lines of type 'I' are counted: their qty becomes the
                    // net weight and rate times qty becomes the amount.
                    string query = $@"
                        SELECT 
                            wh.ref_no AS RefNo,
                            wh.ref_dt AS RefDt,
                            wh.assembled_by AS AssembledBy,
                            b.name AS KarigarName,
                            SUM(CASE WHEN sr.type = 'I' THEN sr.qty ELSE 0 END) AS FinishedNetWt,
                            SUM(CASE WHEN sr.type = 'I' THEN sr.rate * sr.qty ELSE 0 END) AS TotalAmount
                        FROM WorkOrder_header wh
                        LEFT JOIN Brokerage b ON wh.assembled_by = b.id
                        LEFT JOIN Stock_register sr ON wh.ref_no = sr.ref_no AND " + DBHelper.Instance.ConvertDateString + @"wh.ref_dt) = " + DBHelper.Instance.ConvertDateString + $@"sr.ref_dt) AND sr.ledger_type = 25
                        WHERE wh.ledger_type = 25
                          AND {fromDate.ToDateRangeCondition("wh.ref_dt", toDate)}
                          {karigarFilter}
                        GROUP BY wh.ref_no, wh.ref_dt, wh.assembled_by, b.name 
                        ORDER BY wh.ref_dt DESC, wh.ref_no DESC";

                    var queryResult = dbCon.Query(query, new { karigarId });

                    foreach (var row in queryResult)
                    {
                        string voucherNo = row.RefNo;
                        DateTime refDt = Convert.ToDateTime(row.RefDt);
                        // Work orders with no matching Brokerage row are shown under this label.
                        string karigarName = row.KarigarName ?? "Unassigned";
                        decimal netWeight = Convert.ToDecimal(row.FinishedNetWt ?? 0);
                        decimal totalAmount = Convert.ToDecimal(row.TotalAmount ?? 0);

                        // For example, an amount of 5000 over a weight of 10 gives a rate of
                        // 500.00. A weight of 0 gives a rate of 0 instead of dividing by zero.
                        decimal makingRate = netWeight > 0 ? Math.Round(totalAmount / netWeight, 2) : 0;
                        decimal advanceDrawn = 0;
                        decimal netPayable = totalAmount - advanceDrawn;

                        // Weights are rounded to 3 places and money to 2 places for display.
                        _rows.Add(new KarigarLaborRowViewModel
                        {
                            DateString = refDt.ToString("dd/MM/yyyy"),
                            VoucherNo = voucherNo,
                            KarigarName = karigarName,
                            NetWeight = Math.Round(netWeight, 3),
                            MakingRate = makingRate,
                            TotalLabor = Math.Round(totalAmount, 2),
                            AdvanceDrawn = advanceDrawn,
                            NetPayable = Math.Round(netPayable, 2)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // _rows is cleared at the start, so after a failure the grid shows only the rows
                // added before the exception.
                DXMessageBox.Show($"Could not load the Karigar Labor Report: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Setting ItemsSource to null first forces the grid to re-read the list, because the
            // same list reference is assigned again.
            grdLaborReport.ItemsSource = null;
            grdLaborReport.ItemsSource = _rows;
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadReportData();
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This checks the loaded list, not the grid's own visible rows.
                if (_rows.Count == 0)
                {
                    DXMessageBox.Show("No Karigar labor records to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"Karigar_Labor_Statement_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                    DefaultExt = ".xlsx"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // The grid view is exported, so the file matches what the grid currently
                    // shows.
                    grdLaborReport.View.ExportToXlsx(saveDialog.FileName);

                    // The open prompt appears only if the file is actually on disk.
                    if (System.IO.File.Exists(saveDialog.FileName))
                    {
                        var res = DXMessageBox.Show($"✅ Statement exported successfully to:\n{saveDialog.FileName}\n\nDo you want to open the exported file now?", "Export Success", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (res == MessageBoxResult.Yes)
                        {
                            // UseShellExecute opens the file with its associated application.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"Export failed: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSettle_Click(object sender, RoutedEventArgs e)
        {
            var selected = grdLaborReport.SelectedItem as KarigarLaborRowViewModel;
            // If no row is selected, the first loaded row, which is the newest by date, is used.
            if (selected == null && _rows.Count > 0)
            {
                selected = _rows[0];
            }

            if (selected == null)
            {
                DXMessageBox.Show("No Karigar work orders or transactions are available to settle in the selected date range.\n\nPlease select or filter completed Karigar job cards first.", 
                    "No Transaction Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new dlgKarigarPaymentSettlement(selected);
            // The report is reloaded only when the dialog returns true.
            if (dlg.ShowDialog() == true)
            {
                LoadReportData();
            }
        }
    }
}
