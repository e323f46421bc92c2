/*
 * Declares the values that reader drivers share, namely Gen2 memory banks, connection states and
 * validation outcomes, together with the interface through which RfidReaderManager uses whichever
 * driver it selects. The expected order is to connect, start inventory, receive tags through
 * TagDiscovered, and later stop and disconnect. Write, lock, power and region calls all return
 * tasks, so a driver can do hardware work without blocking the caller.
 */
using System;
using System.Threading.Tasks;
using RfidJewellery.Config;

namespace RfidJewellery.Core
{
    /// <summary>
    /// The byte values follow the Gen2 memory bank numbering from 0 to 3, so a value can be used
    /// directly as a bank number.
    /// </summary>
    public enum MemoryBankEnum : byte
    {
        Reserved = 0x00,
        EPC = 0x01,
        TID = 0x02,
        User = 0x03
    }

    /// <summary>
    /// BluetoothSppBleDriver moves through Connecting to either Connected or Error when it
    /// connects. It moves to Polling while inventory runs, back to Connected when inventory stops,
    /// and to Disconnected when it disconnects.
    /// </summary>
    public enum ReaderConnectionState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Polling = 3,
        Error = 4
    }

    public enum SecurityValidationResult
    {
        Valid = 0,
        ClonedTid = 1,
        WeightMismatch = 2,
        BarcodeMismatch = 3,
        TamperedInlay = 4,
        Quarantined = 5,
        UnregisteredTag = 6
    }

    /// <summary>
    /// Central Abstraction Layer interface for ALL UHF RFID Hardware and Simulators.
    /// Any new reader is plug-and-play by implementing this interface.
    /// </summary>
    public interface IRfidReaderDriver : IDisposable
    {
        string DriverName { get; }
        ReaderConnectionState State { get; }

        event EventHandler<TagReadEvent> TagDiscovered;
        event EventHandler<ReaderConnectionState> StateChanged;
        event EventHandler<string> ErrorOccurred;

        Task<bool> ConnectAsync();
        Task<bool> DisconnectAsync();
        Task<bool> StartInventoryAsync();
        Task<bool> StopInventoryAsync();

        Task<TagWriteResult> WriteEpcAsync(string newEpcHex, string accessPasswordHex = "00000000", string targetTid = null);
        Task<TagWriteResult> WriteUserDataAsync(string dataHex, int wordOffset = 0, string accessPasswordHex = "00000000");
        Task<bool> LockTagAsync(MemoryBankEnum bank, string accessPasswordHex);

        Task<bool> SetAntennaPowerAsync(int powerDbm);
        Task<bool> SetFrequencyRegionAsync(FrequencyRegion region);
    }
}
