using System;
using System.Globalization;
using System.Linq;
using RfidJewellery.Drivers;

namespace RfidJewellery.Services
{
    /// <summary>
    /// Shares an appraisal certificate's details with the customer.
    /// </summary>
    public static class JewelryCertificateService
    {
        /// <summary>
        /// A wa.me link to the customer's number, with the item, HUID, purity, gross weight and the
        /// BIS verification link as its text. A 10-digit number is taken as Indian and gets 91 in
        /// front.
        /// </summary>
        public static string BuildWhatsAppShareUrl(string phone, string huid, string itemName, decimal weight, string purity)
        {
            string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length == 10) digits = "91" + digits;

            string message = "💎 Appraisal Certificate\n" +
                             $"Item: {itemName}\n" +
                             $"HUID: {huid}\n" +
                             $"Purity: {purity}\n" +
                             $"Gross Weight: {weight.ToString("F3", CultureInfo.InvariantCulture)} g\n" +
                             $"Verify on BIS CARE: {RfidReaderManager.Instance.JewelryConfig.BisCareVerificationBaseUrl}";

            return $"https://wa.me/{digits}?text={Uri.EscapeDataString(message)}";
        }
    }
}
