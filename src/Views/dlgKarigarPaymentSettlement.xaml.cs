using System.Windows;
using System.Windows.Controls;
using Business.Data.Common;
using DevExpress.Xpf.Core;

namespace RfidJewellery.Views
{
    /// <summary>
    /// Settles one karigar work order's labor: the advance drawn is taken off the total labor to
    /// give the net payable.
    /// </summary>
    public partial class dlgKarigarPaymentSettlement : ThemedWindow
    {
        private readonly KarigarLaborRowViewModel _row;

        public dlgKarigarPaymentSettlement(KarigarLaborRowViewModel row)
        {
            InitializeComponent();
            ThemeManager.SetThemeName(this, GlobalProperty.Instance.MyTheme);
            _row = row;

            lblDate.Text = row.DateString;
            lblVoucher.Text = row.VoucherNo;
            lblKarigar.Text = row.KarigarName;
            lblNetWeight.Text = $"{row.NetWeight:F3} g";
            lblMakingRate.Text = $"₹ {row.MakingRate:N2} /g";
            lblTotalLabor.Text = $"₹ {row.TotalLabor:N2}";
            // Setting the text raises TextChanged, which fills the net payable.
            txtAdvance.Text = row.AdvanceDrawn.ToString("F2");
        }

        /// <summary>
        /// An advance counts only when it is a number from zero up to the total labor.
        /// </summary>
        private bool TryGetAdvance(out decimal advance)
        {
            return decimal.TryParse(txtAdvance.Text, out advance) && advance >= 0 && advance <= _row.TotalLabor;
        }

        private void TxtAdvance_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before the row is set.
            if (_row == null) return;
            lblNetPayable.Text = TryGetAdvance(out decimal advance) ? $"₹ {_row.TotalLabor - advance:N2}" : "—";
        }

        private void BtnSettle_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetAdvance(out decimal advance))
            {
                MessageBox.Show($"Enter the advance drawn as an amount from 0 to the total labor of ₹ {_row.TotalLabor:N2}.",
                    "Invalid Advance", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show($"✅ Karigar payment settled!\n\n" +
                            $"• Karigar: {_row.KarigarName}\n" +
                            $"• Voucher: {_row.VoucherNo}\n" +
                            $"• Total Labor: ₹ {_row.TotalLabor:N2}\n" +
                            $"• Advance Drawn: ₹ {advance:N2}\n" +
                            $"• Net Paid: ₹ {_row.TotalLabor - advance:N2}",
                            "Settlement Recorded", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
