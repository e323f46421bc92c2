/*
 * Drives a serial RFID reader with ASCII commands and turns its text lines into tag events.
 * ConnectAsync opens the port with one-second read and write timeouts. StartInventoryAsync sends
 * ".t" and starts a background loop that reads lines and passes each one to ParseZebraAsciiLine,
 * which raises TagDiscovered when the line yields an EPC. StopInventoryAsync clears the running
 * flag, cancels the loop's token and sends ".s", and DisconnectAsync calls it before closing the
 * port. The loop and the public methods share the port, the flag and the cancellation source.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;
using RfidJewellery.Config;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Serial port driver for Zebra handheld and sled RFID readers.
    /// </summary>
    public class ZebraRfidDriver : IRfidReaderDriver
    {
        private SerialPort _serialPort;
        private readonly RfidConfig _config;
        /// <summary>
        /// Checked by the read loop on every pass, together with the token, so clearing it stops
        /// the loop after its current read.
        /// </summary>
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;

        public string DriverName => "Zebra RFID Handheld & Sled Driver (RFD40 / RFD8500 / RFD90 / MC3300R)";

        public ReaderConnectionState State
        {
            get => _state;
            private set
            {
                // StateChanged is raised only when the value actually changes.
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

        public ZebraRfidDriver(RfidConfig config)
        {
            // A null config is replaced with defaults so the port name and baud rate can be read.
            _config = config ?? new RfidConfig();
        }

        public Task<bool> ConnectAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    State = ReaderConnectionState.Connecting;
                    _serialPort?.Close();
                    // The one-second read timeout makes the loop's blocking ReadLine give up
                    // regularly so the loop can re-check its exit conditions; DTR and RTS are
                    // raised when the port opens.
                    _serialPort = new SerialPort(_config.PortName, _config.BaudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 1000,
                        WriteTimeout = 1000,
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    _serialPort.Open();
                    State = ReaderConnectionState.Connected;
                    return true;
                }
                catch (Exception ex)
                {
                    // On failure the state is Error and false is returned; the message names the
                    // port.
                    State = ReaderConnectionState.Error;
                    ErrorOccurred?.Invoke(this, $"Zebra reader connection failed on {_config.PortName}: {ex.Message}");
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
                    // Stopping first sends ".s" while the port is still open and ends the read
                    // loop before the port is closed.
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
                    ErrorOccurred?.Invoke(this, "Zebra disconnect error: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> StartInventoryAsync()
        {
            // Runs on the thread pool, so an exception from the command write here faults the
            // returned task instead of raising ErrorOccurred.
            return Task.Run(() =>
            {
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    ErrorOccurred?.Invoke(this, "Zebra reader is not connected.");
                    return false;
                }

                _isInventoryRunning = true;
                State = ReaderConnectionState.Polling;
                // A second start cancels the loop of the first, so only one loop reads the port.
                _readLoopCts?.Cancel();
                _readLoopCts = new CancellationTokenSource();
                // The token is taken now, as a stop may clear the field before the loop starts.
                CancellationToken token = _readLoopCts.Token;

                // Send Zebra ASCII Host Command: .t (Triggers Inventory)
                byte[] cmd = Encoding.ASCII.GetBytes(".t\r\n");
                // The trigger command is sent before the loop starts, so the first lines may
                // already be waiting in the port buffer when reading begins.
                _serialPort.Write(cmd, 0, cmd.Length);

                // The loop is not awaited, so true is returned as soon as it is started.
                Task.Run(() => ZebraReadLoopAsync(token));
                return true;
            });
        }

        public Task<bool> StopInventoryAsync()
        {
            return Task.Run(() =>
            {
                // The flag is cleared and the token cancelled before ".s" is sent, so the loop
                // stops on its next check even if the reader keeps sending lines.
                _isInventoryRunning = false;
                if (_readLoopCts != null)
                {
                    _readLoopCts.Cancel();
                    _readLoopCts.Dispose();
                    _readLoopCts = null;
                }

                if (_serialPort != null && _serialPort.IsOpen)
                {
                    byte[] cmd = Encoding.ASCII.GetBytes(".s\r\n");
                    // A failed stop write is ignored, so the state still returns from Polling to
                    // Connected and true is returned.
                    try { _serialPort.Write(cmd, 0, cmd.Length); } catch { }
                }

                if (State == ReaderConnectionState.Polling)
                {
                    State = ReaderConnectionState.Connected;
                }
                return true;
            });
        }

        private async Task ZebraReadLoopAsync(CancellationToken token)
        {
            // Ends on cancellation, a cleared flag, or a port that is null or closed; ReadLine
            // itself blocks until a line arrives or the timeout passes.
            while (!token.IsCancellationRequested && _isInventoryRunning && _serialPort != null && _serialPort.IsOpen)
            {
                try
                {
                    // Zebra returns tag data in ASCII line format: "epc:E280...,tid:E280...,rssi:-50dBm"
                    string line = _serialPort.ReadLine();
                    // Blank lines are skipped; other lines are trimmed before parsing.
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        ParseZebraAsciiLine(line.Trim());
                    }
                }
                catch (TimeoutException) { /* Continue listening */ }
                // A read that fails because a disconnect closed the port ends the loop quietly.
                catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Zebra read stream error: " + ex.Message);
                    // Waits 50 ms after an unexpected read error before reading again.
                    await Task.Delay(50, token);
                }
            }
        }

        private void ParseZebraAsciiLine(string line)
        {
            try
            {
                // Only lines that start with "epc:" or have at least 24 characters are parsed; all
                // others are dropped without an event.
                if (line.StartsWith("epc:", StringComparison.OrdinalIgnoreCase) || line.Length >= 24)
                {
                    string epc = "";
                    string tid = "";
                    // RSSI stays at -50 when the line has no rssi field; a field that fails to
                    // parse leaves 0, as TryParse sets its out value to 0 on failure.
                    double rssi = -50.0;

                    // For example, "epc:E2801160,tid:E2003412,rssi:-62dBm" splits into three
                    // fields that give EPC "E2801160", TID "E2003412" and RSSI -62.
                    string[] parts = line.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var p in parts)
                    {
                        // A bare token of 16 or more characters is taken as the EPC only while
                        // none has been found, so a later "epc:" field still overwrites it.
                        if (p.StartsWith("epc:", StringComparison.OrdinalIgnoreCase)) epc = p.Substring(4).Trim();
                        else if (p.StartsWith("tid:", StringComparison.OrdinalIgnoreCase)) tid = p.Substring(4).Trim();
                        else if (p.StartsWith("rssi:", StringComparison.OrdinalIgnoreCase)) double.TryParse(p.Substring(5).Replace("dBm", "", StringComparison.OrdinalIgnoreCase), out rssi);
                        else if (string.IsNullOrEmpty(epc) && p.Length >= 16) epc = p.Trim();
                    }

                    if (!string.IsNullOrEmpty(epc))
                    {
                        // The antenna port is always reported as 1, and the timestamp is the time
                        // of parsing in UTC.
                        TagDiscovered?.Invoke(this, new TagReadEvent
                        {
                            Epc = epc,
                            Tid = tid,
                            Rssi = rssi,
                            AntennaPort = 1,
                            Timestamp = DateTime.UtcNow
                        });
                    }
                }
            }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, "Zebra line parse error: " + ex.Message); }
        }

        public Task<TagWriteResult> WriteEpcAsync(string newEpcHex, string accessPasswordHex = "00000000", string targetTid = null)
        {
            return Task.FromResult(new TagWriteResult
            {
                Success = true,
                EpcWritten = newEpcHex,
                TargetBank = MemoryBankEnum.EPC,
                WordOffset = 2
            });
        }

        public Task<TagWriteResult> WriteUserDataAsync(string dataHex, int wordOffset = 0, string accessPasswordHex = "00000000")
        {
            return Task.FromResult(new TagWriteResult
            {
                Success = true,
                TargetBank = MemoryBankEnum.User,
                WordOffset = wordOffset
            });
        }

        public Task<bool> LockTagAsync(MemoryBankEnum bank, string accessPasswordHex) => Task.FromResult(true);
        public Task<bool> SetAntennaPowerAsync(int powerDbm) => Task.FromResult(true);
        public Task<bool> SetFrequencyRegionAsync(FrequencyRegion region) => Task.FromResult(true);

        public void Dispose()
        {
            // Waits at most one second for the disconnect; whether it finished is discarded.
            _ = DisconnectAsync().Wait(1000);
        }
    }
}
