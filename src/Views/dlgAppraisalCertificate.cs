/*
 * Lets the user pick an item from the Items table, fills read-only certificate fields from it, and
 * then prints that certificate or shares it through a WhatsApp link. The constructor loads the
 * items into the combo box and selects the first one. Each selection rewrites the HUID, weight,
 * purity and diamond text boxes. Both the print and share handlers read those text boxes rather
 * than recomputing the values, so whatever the selection handler wrote is what is printed or sent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using RfidJewellery.Services;
using DevExpress.Xpf.Core;
using Business.Data.Common;

namespace RfidJewellery.Views
{
    public partial class dlgAppraisalCertificate : ThemedWindow
    {
        /// <summary>
        /// Holds the rows from the last load and is the combo box's ItemsSource, so each selected
        /// item is one of these objects.
        /// </summary>
        private List<TaggingItemOption> _items = new List<TaggingItemOption>();

        public dlgAppraisalCertificate()
        {
            // The named controls exist only after InitializeComponent, so it must run before
            // LoadItems touches cmbItemSelect.
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);
            LoadItems();
        }

        private void LoadItems()
        {
            try
            {
                using (DbConnection conn = DBHelper.Instance.GetNewConnection())
                {
                    // The ifnull wrappers turn NULL columns into '' or 0, so the Convert calls
                    // below never get a null. A NULL is_deleted counts as not deleted.
                    string sql = "SELECT Id, ifnull(code,'') AS Code, ifnull(name,'') AS Name, " +
                                 "ifnull(fld1,'') AS Huid, ifnull(avg_wt, 0.0) AS Weight " +
                                 "FROM Items WHERE ifnull(is_deleted, 0) = 0 ORDER BY name";
                    var items = conn.Query(sql);
                    // Clearing first keeps a second call from adding every row twice.
                    _items.Clear();
                    foreach (var row in items)
                    {
                        _items.Add(new TaggingItemOption
                        {
                            Id = Convert.ToInt64(row.Id),
                            Code = Convert.ToString(row.Code),
                            Name = Convert.ToString(row.Name),
                            Huid = Convert.ToString(row.Huid),
                            Weight = Convert.ToDecimal(row.Weight)
                        });
                    }
                    cmbItemSelect.ItemsSource = _items;
                    cmbItemSelect.DisplayMemberPath = "DisplayText";
                    // Setting SelectedIndex raises SelectionChanged, so the detail boxes are
                    // filled for the first item without a click. An empty table leaves nothing
                    // selected.
                    if (_items.Count > 0) cmbItemSelect.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // A failed query or connection leaves _items empty or partly filled, and the
                // dialog still opens.
                MessageBox.Show("Could not load items: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CmbItemSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = cmbItemSelect.SelectedItem as TaggingItemOption;
            if (selected != null)
            {
                // With no stored HUID, one is made from the Id. For example, Id 5 gives 1005,
                // which is 3ED in hex and is padded to 003ED, so the result is H003ED. An Id+1000
                // above FFFFF gives more than five hex digits.
                txtHuid.Text = !string.IsNullOrWhiteSpace(selected.Huid) ? selected.Huid : "H" + (selected.Id + 1000).ToString("X5");
                // Net weight is shown as 95% of gross. For example, a weight of 10 prints as
                // "Gross: 10.000g | Net: 9.500g". Zero or negative weight gives a net of 0.000.
                txtWeight.Text = string.Format("Gross: {0:F3}g | Net: {1:F3}g", selected.Weight, selected.Weight > 0 ? selected.Weight * 0.95m : 0.000m);
                // The checks are case-sensitive and run in order, so a name holding both "18K" and
                // "24K" reads as 18 Karat. Any name matching none of the checks falls to 22 Karat.
                txtPurity.Text = selected.Name.Contains("18K") ? "18 Karat (750 Fineness)" :
                                 selected.Name.Contains("24K") ? "24 Karat (999 Fineness)" :
                                 selected.Name.Contains("Silver") ? "925 Sterling Silver" : "22 Karat (916 Fineness)";
                txtDiamond.Text = selected.Name.Contains("Diamond") ? "Certified VVS-EF Diamond" : "—";
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (cmbItemSelect.SelectedItem == null)
            {
                MessageBox.Show("Please select an item to print certificate.", "Select Item", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                PrintDialog printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    // The certificate is built in code as a detached visual, so it is never shown
                    // on screen and exists only for this print job.
                    System.Windows.Controls.Border cert = new System.Windows.Controls.Border
                    {
                        Width = 600, Height = 380,
                        Margin = new Thickness(20),
                        BorderThickness = new Thickness(3),
                        BorderBrush = System.Windows.Media.Brushes.DarkGoldenrod,
                        Background = System.Windows.Media.Brushes.Ivory,
                        Padding = new Thickness(24)
                    };

                    StackPanel sp = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };

                    TextBlock header = new TextBlock
                    {
                        Text = "💎 CERTIFICATE OF AUTHENTICITY & BIS HALLMARK",
                        FontSize = 16, FontWeight = System.Windows.FontWeights.Bold,
                        Foreground = System.Windows.Media.Brushes.DarkGoldenrod,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 4)
                    };

                    TextBlock sub = new TextBlock
                    {
                        Text = "GOVT. APPROVED PRECIOUS METALS & GEMSTONES APPRAISAL",
                        FontSize = 10, Opacity = 0.7,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 16)
                    };

                    Grid grid = new Grid { Margin = new Thickness(10, 0, 10, 0) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(140) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

                    string itemName = cmbItemSelect.SelectedItem is TaggingItemOption item ? item.Name : "Jewellery Ornament";
                    // labels and values are matched by index and must keep the same length and
                    // order. Index 1, the HUID, is the one printed in bold below.
                    string[] labels = { "Ornament Item:", "6-Digit HUID:", "Gold / Purity:", "Weight (Gross/Net):", "Diamond / Specs:", "Date of Issue:" };
                    // The values come from the text boxes, so any hand edits made after selection
                    // are printed.
                    string[] values = { itemName, txtHuid.Text, txtPurity.Text, txtWeight.Text, txtDiamond.Text, DateTime.Now.ToString("dd MMMM yyyy") };

                    for (int i = 0; i < labels.Length; i++)
                    {
                        // Each pair gets its own Auto-height row, so a long value wraps without
                        // overlapping the next row.
                        grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                        TextBlock lbl = new TextBlock { Text = labels[i], FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 3, 0, 3) };
                        Grid.SetRow(lbl, i); Grid.SetColumn(lbl, 0);

                        TextBlock val = new TextBlock { Text = values[i], FontSize = 12, FontWeight = (i == 1) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, Margin = new Thickness(0, 3, 0, 3) };
                        Grid.SetRow(val, i); Grid.SetColumn(val, 1);

                        grid.Children.Add(lbl);
                        grid.Children.Add(val);
                    }

                    TextBlock footer = new TextBlock
                    {
                        Text = "🛡️ Verified via National BIS Portal  •  Authorized Signatory & Seal",
                        FontSize = 10,
                        Foreground = System.Windows.Media.Brushes.DarkOliveGreen,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 16, 0, 0)
                    };

                    sp.Children.Add(header);
                    sp.Children.Add(sub);
                    sp.Children.Add(grid);
                    sp.Children.Add(footer);
                    cert.Child = sp;

                    // A detached visual has no layout pass, so without Measure and Arrange
                    // PrintVisual would render it at zero size. With the 20-unit margin,
                    // DesiredSize comes to 640 by 420.
                    cert.Measure(new System.Windows.Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));
                    cert.Arrange(new Rect(new Point(0, 0), cert.DesiredSize));
                    // The job name carries the HUID text so the spooler shows which certificate is
                    // printing.
                    printDialog.PrintVisual(cert, "Certificate_" + txtHuid.Text);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Printing failed: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtPhone.Text))
            {
                MessageBox.Show("Please enter the customer's mobile number first.", "Phone Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string itemName = cmbItemSelect.SelectedItem is TaggingItemOption item ? item.Name : "Jewellery Item";
            // When nothing is selected, the share link falls back to a generic name and zero
            // weight, while the HUID and purity still come from the text boxes.
            decimal weight = cmbItemSelect.SelectedItem is TaggingItemOption it ? it.Weight : 0.000m;

            string waUrl = JewelryCertificateService.BuildWhatsAppShareUrl(txtPhone.Text, txtHuid.Text, itemName, weight, txtPurity.Text);

            try
            {
                // UseShellExecute hands the URL to the system's default handler. Without it,
                // Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(waUrl) { UseShellExecute = true });
            }
            catch
            {
                // If the link cannot be opened for any reason, the URL is shown so it can be
                // copied by hand.
                MessageBox.Show("WhatsApp Link Generated:\n" + waUrl, "WhatsApp Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
