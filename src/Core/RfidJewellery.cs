/*
 * Defines the objects that carry data from the drivers to the rest of the program: scale readings,
 * tag reads with the item details attached to them, and the results of write operations.
 * RfidReaderManager forwards scale readings without changing them. It passes tag reads on only
 * after its duplicate filter has accepted them. Each timestamp is set in UTC when the object is
 * created and is not taken from the hardware, so it records construction time unless a driver
 * overwrites it.
 */
using System;
using RfidJewellery.Config;

namespace RfidJewellery.Core
{
    /// <summary>
    /// Event args containing real-time precision weighing scale readings.
    /// </summary>
    public class ScaleReadingEventArgs : EventArgs
    {
        public decimal WeightGrams { get; set; }
        public string Unit { get; set; } = "g";
        /// <summary>
        /// A reading is marked negative with a separate flag, so WeightGrams alone cannot show
        /// whether the scale pan is below zero.
        /// </summary>
        public bool IsStable { get; set; }
        public bool IsNegative { get; set; }
        public string RawString { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Represents a physical UHF RFID inventory read event from a Gen2 tag.
    /// </summary>
    public class TagReadEvent
    {
        public string Epc { get; set; }
        public string Tid { get; set; }
        public string UserData { get; set; }
        public string ProtocolControl { get; set; }
        public int AntennaPort { get; set; }
        public double Rssi { get; set; }
        public double PhaseAngle { get; set; }
        /// <summary>
        /// Starts at one, so each new event already counts a single read.
        /// </summary>
        public int ReadCount { get; set; } = 1;
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        // Item details
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Huid { get; set; }
        public string Purity { get; set; }
        public decimal GrossWeight { get; set; }
        public decimal NetWeight { get; set; }
        public decimal StoneWeight { get; set; }
        public decimal SellingPrice { get; set; }
        public string SecurityDetails { get; set; }
        /// <summary>
        /// Defaults to Valid, so a read counts as Valid until some check changes it.
        /// </summary>
        public SecurityValidationResult SecurityStatus { get; set; } = SecurityValidationResult.Valid;
    }

    /// <summary>
    /// Outcome of an outbound RFID write/encoding operation.
    /// </summary>
    public class TagWriteResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// BluetoothSppBleDriver returns the requested EPC here unchanged.
        /// </summary>
        public string EpcWritten { get; set; }
        public string TidVerified { get; set; }
        public MemoryBankEnum TargetBank { get; set; }
        public int WordOffset { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsLocked { get; set; }
    }
}
