/*
 * Shows a report of metal issued to and returned by karigars on work orders, filtered by date
 * range and karigar. When the control loads, the karigar combo is filled from the Brokerage table
 * and then the report query runs; the filter button runs the query again. SQL sums issued and
 * finished weights per voucher, and the code then works out loss, loss percent, pending balance
 * and a status label for each row. The rows sit in one list that the grid, export and print
 * handlers all use, and export and print do nothing but show a notice when that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Business.Data.Common;
using DevExpress.Xpf.Core;
using Dapper;

namespace RfidJewellery.Views
{
    /// <summary>
    /// One grid row per work-order voucher; weights are rounded to three decimals and LossPercent
    /// to two.
    /// </summary>
    public class KarigarMetalRowViewModel
    {
        public string? DateString { get; set; }
        public string? VoucherNo { get; set; }
        public string? KarigarName { get; set; }
        public decimal IssuedWeight { get; set; }
        public decimal FinishedWeight { get; set; }
        public decimal ScrapWeight { get; set; }
        public decimal ActualLoss { get; set; }
        /// <summary>
        /// Percentage of IssuedWeight, so 1.5 means 1.5% of the issued metal was lost.
        /// </summary>
        public decimal LossPercent { get; set; }
        public string? WastageStatus { get; set; }
        public decimal PendingBalance { get; set; }
    }

    public partial class ucKarigarMetalReport : UserControl
    {
        /// <summary>
        /// Rebuilt in place on every load; the same list instance is handed back to the grid each
        /// time.
        /// </summary>
        private List<KarigarMetalRowViewModel> _rows = new List<KarigarMetalRowViewModel>();

        public ucKarigarMetalReport()
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, Business.Data.Common.GlobalProperty.Instance.MyTheme);
            dtFrom.SelectedDate = DateTime.Now.AddDays(-30);
            dtTo.SelectedDate = DateTime.Now;
            // Loading is deferred to Loaded, which WPF can raise more than once, so the combo and
            // report may be repopulated on each reload.
            this.Loaded += UcKarigarMetalReport_Loaded;
        }

        private void UcKarigarMetalReport_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo is filled first so that "All Karigars" is selected before LoadReportData
            // reads the selection.
            PopulateKarigarsList();
            LoadReportData();
        }

        private void PopulateKarigarsList()
        {
            try
            {
                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    // Sourced directly from the existing Brokerage table to list karigars
                    var karigars = conn.Query<Business.Data.Brokerage>(
                        "SELECT DISTINCT id as Id, name FROM Brokerage WHERE " + DBHelper.Instance.NullString + "(is_deleted, 0)=0 ORDER BY name").ToList();

                    cmbKarigar.Items.Clear();
                    // Tag 0 means no karigar filter; LoadReportData adds a karigar clause only for
                    // ids above 0.
                    cmbKarigar.Items.Add(new ComboBoxItem { Content = "All Karigars", Tag = 0L, IsSelected = true });

                    foreach (var k in karigars)
                    {
                        // LoadReportData reads the Tag through ToString, so the id's numeric type
                        // does not matter there.
                        cmbKarigar.Items.Add(new ComboBoxItem { Content = k.name, Tag = k.Id });
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query throws before Items.Clear, so any items already in the combo
                // stay, and the report still loads with whatever is selected.
                DXMessageBox.Show($"Could not load karigars: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadReportData()
        {
            // Cleared first so a failed query leaves an empty grid instead of the previous
            // period's rows.
            _rows.Clear();
            try
            {
                long karigarID = 0;
                if (cmbKarigar.SelectedItem is ComboBoxItem cbi && cbi.Tag != null)
                {
                    // A Tag that does not parse leaves karigarID at 0, which means all karigars.
                    long.TryParse(cbi.Tag.ToString(), out karigarID);
                }

                // Empty pickers fall back to the same last-30-days range the constructor sets.
                DateTime fromDate = dtFrom.SelectedDate ?? DateTime.Now.AddDays(-30);
                DateTime toDate = dtTo.SelectedDate ?? DateTime.Now;

                using (var conn = DBHelper.Instance.GetNewConnection())
                {
                    // karigarID is a long, so only its digits go into the SQL text; 0 leaves the
                    // clause out entirely.
                    string karigarCondition = karigarID > 0 ? $" AND wh.assembled_by = {karigarID}" : "";

                    // We query from WorkOrder_header filtered by ledger_type 25, aggregating associated Stock_register weights 
                    string sql = $@"
                        SELECT 
                            wh.ref_no AS RefNo,
                            wh.ref_dt AS RefDt,
                            wh.assembled_by AS AssembledBy,
                            b.name AS KarigarName,
                            SUM(CASE WHEN sr.type = 'O' OR sr.type = 'SO' THEN sr.qty ELSE 0 END) AS IssuedWt,
                            SUM(CASE WHEN sr.type = 'I' THEN sr.qty ELSE 0 END) AS FinishedWt
                        FROM WorkOrder_header wh
                        LEFT JOIN Brokerage b ON wh.assembled_by = b.id
                        LEFT JOIN Stock_register sr ON wh.ref_no = sr.ref_no AND {DBHelper.Instance.ConvertDateString}wh.ref_dt) = {DBHelper.Instance.ConvertDateString}sr.ref_dt) AND sr.ledger_type = 25
                        WHERE wh.ledger_type = 25
                          AND {DateExtensions.ToDateRangeCondition(fromDate, "wh.ref_dt", toDate)}
                          {karigarCondition}
                        GROUP BY wh.ref_no, wh.ref_dt, wh.assembled_by, b.name 
                        ORDER BY wh.ref_dt DESC, wh.ref_no DESC";

                    // Dapper returns dynamic rows whose members are the SQL column aliases read
                    // below.
                    var rawList = conn.Query(sql);
                    foreach (var item in rawList)
                    {
                        string vNo = item.RefNo;
                        DateTime vDate = Convert.ToDateTime(item.RefDt);
                        string kName = item.KarigarName ?? "Unassigned";
                        // The ?? 0 turns a null sum into zero before conversion.
                        decimal issuedWt = Convert.ToDecimal(item.IssuedWt ?? 0);
                        decimal finishedWt = Convert.ToDecimal(item.FinishedWt ?? 0);
                        // Scrap is fixed at zero, so actual loss and pending balance always come
                        // out equal here.
                        decimal scrapWt = 0;

                        // Example: issued 10.000 and finished 9.850 give a loss of 0.150 and a
                        // loss percent of 1.5; if finished exceeds issued, the loss is 0, not
                        // negative.
                        decimal actualLoss = issuedWt > (finishedWt + scrapWt) ? (issuedWt - (finishedWt + scrapWt)) : 0;
                        decimal lossPerc = issuedWt > 0 ? Math.Round((actualLoss / issuedWt) * 100, 2) : 0;
                        // Clamped at zero like the loss, so over-returned metal never shows a
                        // negative balance.
                        decimal pendingBalance = issuedWt > finishedWt ? (issuedWt - finishedWt) : 0;

                        string statusFlag = "⏳ In Progress";
                        // A status is decided only once at least 95% of the issued weight has come
                        // back, and zero issued weight stays In Progress. Example: issued 10 and
                        // finished 9.85 is 1.5% loss, which is Within Limit; finished 9.5 is 5%
                        // loss, which is High Wastage.
                        if (issuedWt > 0 && finishedWt >= (issuedWt * 0.95m))
                        {
                            statusFlag = lossPerc <= 2.0m ? "✅ Within Limit" : "⚠️ High Wastage";
                        }

                        _rows.Add(new KarigarMetalRowViewModel
                        {
                            DateString = vDate.ToString("dd/MM/yyyy"),
                            VoucherNo = vNo,
                            KarigarName = kName,
                            IssuedWeight = Math.Round(issuedWt, 3),
                            FinishedWeight = Math.Round(finishedWt, 3),
                            ScrapWeight = Math.Round(scrapWt, 3),
                            ActualLoss = Math.Round(actualLoss, 3),
                            LossPercent = lossPerc,
                            WastageStatus = statusFlag,
                            PendingBalance = Math.Round(pendingBalance, 3)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The grid stays empty, and the message tells a failed load from a period with no
                // records.
                DXMessageBox.Show($"Could not load the Karigar Metal Report: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The list instance never changes and a plain List raises no change notifications, so
            // the source is nulled first to force the grid to rebind.
            grdMetalReport.ItemsSource = null;
            grdMetalReport.ItemsSource = _rows;
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Reruns the full query with the current combo and date selections.
            LoadReportData();
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks the loaded rows rather than the grid, so the notice appears whenever the
                // last load produced nothing.
                if (_rows.Count == 0)
                {
                    DXMessageBox.Show("No Karigar metal records to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The timestamp in the default name keeps repeated exports from proposing the same
                // file.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"Karigar_Metal_Statement_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*",
                    DefaultExt = ".xlsx"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Writes the grid view's contents, so the file follows the grid's columns and
                    // formatting.
                    grdMetalReport.View.ExportToXlsx(saveDialog.FileName);

                    // The open prompt appears only if the file actually exists after the export.
                    if (File.Exists(saveDialog.FileName))
                    {
                        var result = DXMessageBox.Show($"✅ Statement exported successfully to:\n{saveDialog.FileName}\n\nDo you want to open the exported file now?",
                            "Export Success", MessageBoxButton.YesNo, MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            // UseShellExecute must be true for Process.Start to open the workbook
                            // in its associated application on .NET Core and later.
                            Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"Export failed: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_rows.Count == 0)
                {
                    DXMessageBox.Show("No Karigar metal records to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Previews the grid view itself, with this control as the owner of the preview
                // window.
                grdMetalReport.View.ShowPrintPreview(this);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"Could not open print preview: {ex.Message}", "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Row shape for a karigar labor statement: net weight, making rate, total labor, advance drawn
    /// and net payable for each voucher.
    /// </summary>
    public class KarigarLaborRowViewModel
    {
        public string? DateString { get; set; }
        public string? VoucherNo { get; set; }
        public string? KarigarName { get; set; }
        public decimal NetWeight { get; set; }
        public decimal MakingRate { get; set; }
        public decimal TotalLabor { get; set; }
        public decimal AdvanceDrawn { get; set; }
        public decimal NetPayable { get; set; }
    }
}
