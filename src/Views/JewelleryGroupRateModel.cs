/*
 * Holds one jewellery group's rate row for a bound view: the rate is edited as text, turned into a
 * decimal whenever it is read, and the unit suffix is chosen from the packing label or, failing
 * that, the group name. RateText is the one property that raises PropertyChanged, so Rate,
 * UpdateOrSetLabel and UnitDisplay are recomputed only when a binding reads them again.
 */
using System;
using System.Linq;
using Business.Data;
using Dapper;

namespace RfidJewellery.Views
{
    public class JewelleryGroupRateModel : System.ComponentModel.INotifyPropertyChanged
    {
        public long Id { get; set; }
        public string GroupName { get; set; }
        public string Classification { get; set; }
        public string PackingLabel { get; set; }

        private string _rateText;
        public string RateText
        {
            get => _rateText;
            set 
            { 
                _rateText = value; 
                OnPropertyChanged(nameof(RateText)); 
            }
        }

        public decimal Rate
        {
            get
            {
                decimal val;
                // Commas are stripped before both attempts, so "1,250.50" becomes "1250.50" and
                // parses to 1250.50 under the invariant culture; the current culture is tried only
                // when that fails. A null RateText reaches TryParse as null, both attempts fail,
                // and the result is 0.
                if (decimal.TryParse(RateText?.Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val) ||
                    decimal.TryParse(RateText?.Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out val))
                {
                    return val;
                }
                // Empty or unparseable text counts as zero, which UpdateOrSetLabel treats as a row
                // with no rate yet.
                return 0m;
            }
        }

        /// <summary>
        /// A row with a rate above zero updates it; one without sets a new rate.
        /// </summary>
        public string UpdateOrSetLabel => Rate > 0 ? "Update rate" : "Set new rate";

        public string Icon { get; set; }
        public string UnitDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PackingLabel))
                {
                    // Carat words are checked before "Pcs", so a label containing both gives "/
                    // Ct"; any other non-blank label gives grams.
                    if (PackingLabel.IndexOf("Ct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        PackingLabel.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        PackingLabel.IndexOf("Gemstone", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "/ Ct";
                    else if (PackingLabel.IndexOf("Pcs", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "/ Pcs";
                    else
                        return "/ Gm";
                }

                // Fallback mapping based on primary group name
                if (GroupName != null && (GroupName.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          GroupName.IndexOf("Gemstone", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "/ Ct";
                // Grams is the default when the label is blank and the group name is null or has
                // neither carat word.
                return "/ Gm";
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string prop)
        {
            // The null-conditional call lets the property change with no subscribers attached.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
    }
}
