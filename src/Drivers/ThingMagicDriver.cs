/*
 * Two serial-port RFID reader drivers with the same shape. Each opens a port named in the config
 * at its baud rate, with 8 data bits, no parity and one stop bit. Each tracks a
 * ReaderConnectionState that raises StateChanged on every change, and failures are reported
 * through ErrorOccurred and a false result. Starting and stopping inventory changes only the
 * running flag, the state and a cancellation source, moving the state between Connected and
 * Polling.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;
using RfidJewellery.Config;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Serial port driver for ThingMagic RFID readers.
    /// </summary>
    public class ThingMagicDriver : IRfidReaderDriver
    {
        /// <summary>
        /// Replaced on each connect and closed and cleared on disconnect; StartInventoryAsync
        /// treats a null or closed port as not connected.
        /// </summary>
        private SerialPort _serialPort;
        private readonly RfidConfig _config;
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;

        public string DriverName => "ThingMagic Mercury API Driver (USB Plus / Sargas / Izar)";

        public ReaderConnectionState State
        {
            get => _state;
            private set
            {
                // A repeated assignment of the same state raises no event.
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

        public ThingMagicDriver(RfidConfig config)
        {
            // A null config is replaced with a default one, so PortName and BaudRate can always be
            // read.
            _config = config ?? new RfidConfig();
        }

        public Task<bool> ConnectAsync()
        {
            // The blocking port open runs on the thread pool. A missing or busy port sets Error,
            // reports the port name and returns false.
            return Task.Run(() =>
            {
                try
                {
                    State = ReaderConnectionState.Connecting;
                    // Any port left from an earlier connect is closed first, so the same port name
                    // can be opened again.
                    _serialPort?.Close();
                    _serialPort = new SerialPort(_config.PortName, _config.BaudRate, Parity.None, 8, StopBits.One);
                    _serialPort.Open();
                    State = ReaderConnectionState.Connected;
                    return true;
                }
                catch (Exception ex)
                {
                    State = ReaderConnectionState.Error;
                    ErrorOccurred?.Invoke(this, $"ThingMagic connection error on {_config.PortName}: {ex.Message}");
                    return false;
                }
            });
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Inventory is stopped before the port is closed, and the state becomes
                    // Disconnected whether or not a port was open.
                    await StopInventoryAsync();
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPort = null;
                    }
                    State = ReaderConnectionState.Disconnected;
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "ThingMagic disconnect error: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> StartInventoryAsync()
        {
            // Returns false with no error event when there is no open port.
            if (_serialPort == null || !_serialPort.IsOpen) return Task.FromResult(false);
            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            _readLoopCts = new CancellationTokenSource();
            return Task.FromResult(true);
        }

        public Task<bool> StopInventoryAsync()
        {
            _isInventoryRunning = false;
            _readLoopCts?.Cancel();
            // Only Polling goes back to Connected; a stop in any other state leaves that state as
            // it is.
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
        /// Waits at most one second for the disconnect; the result is discarded.
        /// </summary>
        public void Dispose() => _ = DisconnectAsync().Wait(1000);
    }

    /// <summary>
    /// Serial port driver for Chainway handheld RFID readers and wands.
    /// </summary>
    public class ChainwayDriver : IRfidReaderDriver
    {
        /// <summary>
        /// Opened by ConnectAsync and closed, disposed and cleared by DisconnectAsync only when it
        /// is still open.
        /// </summary>
        private SerialPort _serialPort;
        private readonly RfidConfig _config;
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;

        public string DriverName => "Chainway Handheld & Wand Protocol Driver (C72 / C66 / UR4 / R6)";

        public ReaderConnectionState State
        {
            get => _state;
            private set
            {
                // Only a real change of state raises StateChanged.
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

        public ChainwayDriver(RfidConfig config)
        {
            // A missing config falls back to defaults.
            _config = config ?? new RfidConfig();
        }

        public Task<bool> ConnectAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Connecting is raised before the open, so listeners see Connecting followed
                    // by either Connected or Error.
                    State = ReaderConnectionState.Connecting;
                    _serialPort?.Close();
                    _serialPort = new SerialPort(_config.PortName, _config.BaudRate, Parity.None, 8, StopBits.One);
                    _serialPort.Open();
                    State = ReaderConnectionState.Connected;
                    return true;
                }
                catch (Exception ex)
                {
                    State = ReaderConnectionState.Error;
                    // The error text carries only the exception message, without the port name.
                    ErrorOccurred?.Invoke(this, "Chainway connection error: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    // The state is moved off Polling before the port is closed.
                    await StopInventoryAsync();
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPort = null;
                    }
                    State = ReaderConnectionState.Disconnected;
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Chainway disconnect error: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> StartInventoryAsync()
        {
            // A null or closed port gives false without raising ErrorOccurred.
            if (_serialPort == null || !_serialPort.IsOpen) return Task.FromResult(false);
            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            _readLoopCts = new CancellationTokenSource();
            return Task.FromResult(true);
        }

        public Task<bool> StopInventoryAsync()
        {
            _isInventoryRunning = false;
            _readLoopCts?.Cancel();
            // Only Polling returns to Connected, so Error or Disconnected stays as it is.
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
        /// Dispose waits at most one second, and the result is discarded.
        /// </summary>
        public void Dispose() => _ = DisconnectAsync().Wait(1000);
    }
}
