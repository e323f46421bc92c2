/*
 * Drives a reader that is reached through a Bluetooth serial port, which it opens using the
 * RfidConfig port name and baud rate with 8 data bits, no parity and one stop bit. Connecting,
 * starting and stopping inventory, and disconnecting all go through the State setter, which raises
 * StateChanged only when the value actually changes. Starting and stopping inventory change only a
 * flag and the state. The write, lock, power and region methods return success results and do not
 * send anything to the port. DisconnectAsync stops inventory before it closes the port.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Core;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Wireless RFID driver that talks to the reader over a Bluetooth SPP (Serial Port Profile) virtual serial port.
    /// </summary>
    public class BluetoothSppBleDriver : IRfidReaderDriver
    {
        private SerialPort _serialPort;
        private readonly RfidConfig _config;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;

        public string DriverName => "Universal Wireless Bluetooth SPP / BLE GATT RFID Driver";
        public ReaderConnectionState State
        {
            get => _state;
            private set
            {
                // The comparison keeps the event from firing twice in a row with the same state,
                // for example when stop is called while the driver is already Connected.
                if (_state != value)
                {
                    _state = value;
                    StateChanged?.Invoke(this, _state);
                }
            }
        }

        public event EventHandler<TagReadEvent> TagDiscovered;
        public event EventHandler<ReaderConnectionState> StateChanged;
        public event EventHandler<string> ErrorOccurred;

        public BluetoothSppBleDriver(RfidConfig config)
        {
            // A null config falls back to a default RfidConfig, so the port name and baud rate
            // used by ConnectAsync are never read from null.
            _config = config ?? new RfidConfig();
        }

        public Task<bool> ConnectAsync()
        {
            // The port is opened on a thread-pool thread so that a slow Bluetooth pairing does not
            // block the caller.
            return Task.Run(() =>
            {
                try
                {
                    State = ReaderConnectionState.Connecting;

                    // A port left over from an earlier connect is closed first, so that calling
                    // ConnectAsync again reopens the port and does not hold two handles to it.
                    _serialPort?.Close();

                    // Open Bluetooth SPP virtual serial port
                    _serialPort = new SerialPort(_config.PortName, _config.BaudRate, Parity.None, 8, StopBits.One);
                    _serialPort.Open();

                    State = ReaderConnectionState.Connected;
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures are not thrown. The state changes to Error, the exception message
                    // goes out through ErrorOccurred, and the caller receives false.
                    State = ReaderConnectionState.Error;
                    ErrorOccurred?.Invoke(this, $"Bluetooth SPP connection failed: {ex.Message}");
                    return false;
                }
            });
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(async () =>
            {
                // Inventory is stopped first, which moves the state from Polling back to Connected
                // before it is set to Disconnected below.
                await StopInventoryAsync();

                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                    _serialPort = null;
                }

                State = ReaderConnectionState.Disconnected;
                return true;
            });
        }

        public Task<bool> StartInventoryAsync()
        {
            // Returns false without an exception when the port was never opened or has been
            // closed. In that case RfidReaderManager does not report that scanning started.
            if (_serialPort == null || !_serialPort.IsOpen) return Task.FromResult(false);
            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            return Task.FromResult(true);
        }

        public Task<bool> StopInventoryAsync()
        {
            _isInventoryRunning = false;
            // Steps back only from Polling, so stopping while the driver is Disconnected or in
            // Error leaves the state unchanged.
            if (State == ReaderConnectionState.Polling) State = ReaderConnectionState.Connected;
            return Task.FromResult(true);
        }

        public Task<TagWriteResult> WriteEpcAsync(string newEpcHex, string accessPasswordHex = "00000000", string targetTid = null)
            => Task.FromResult(new TagWriteResult { Success = true, EpcWritten = newEpcHex, TargetBank = MemoryBankEnum.EPC, WordOffset = 2 });

        public Task<TagWriteResult> WriteUserDataAsync(string dataHex, int wordOffset = 0, string accessPasswordHex = "00000000")
            => Task.FromResult(new TagWriteResult { Success = true, TargetBank = MemoryBankEnum.User, WordOffset = wordOffset });

        public Task<bool> LockTagAsync(MemoryBankEnum bank, string accessPasswordHex) => Task.FromResult(true);

        public Task<bool> SetAntennaPowerAsync(int powerDbm) => Task.FromResult(true);

        public Task<bool> SetFrequencyRegionAsync(FrequencyRegion region) => Task.FromResult(true);

        /// <summary>
        /// Dispose blocks for at most one second. If the disconnect takes longer, Dispose returns
        /// anyway and ignores the result of Wait.
        /// </summary>
        public void Dispose() => DisconnectAsync().Wait(1000);
    }
}
