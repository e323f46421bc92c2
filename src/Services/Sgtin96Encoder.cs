using System;

namespace RfidJewellery.Services
{
    /// <summary>
    /// GS1 SGTIN-96 encoding of an item's EPC: header 0x30, filter, partition, company prefix,
    /// item reference and a 38-bit serial, written as 24 upper-case hex digits.
    /// </summary>
    public static class Sgtin96Encoder
    {
        private const int Header = 0x30;
        private const int FilterValue = 1;

        // Company prefix bits by partition 0 to 6; the item reference takes the rest of 44 bits.
        private static readonly int[] CompanyPrefixBits = { 40, 37, 34, 30, 27, 24, 20 };

        public static string Encode(long companyPrefix, int itemReference, long serial)
        {
            // A 12-digit prefix is partition 0 and a 6-digit one partition 6, e.g. 8901234 (7 digits) is 5.
            int partition = 12 - companyPrefix.ToString().Length;
            if (partition < 0 || partition >= CompanyPrefixBits.Length)
                throw new ArgumentOutOfRangeException(nameof(companyPrefix), "A GS1 company prefix has 6 to 12 digits.");

            int prefixBits = CompanyPrefixBits[partition];
            UInt128 epc = (UInt128)Header << 88
                        | (UInt128)FilterValue << 85
                        | (UInt128)partition << 82
                        | (UInt128)companyPrefix << (82 - prefixBits)
                        | (UInt128)itemReference << 38
                        | (UInt128)serial;
            return epc.ToString("X24");
        }
    }
}
