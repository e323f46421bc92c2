using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;
using RfidJewellery.Config;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Network driver for LLRP readers reached over TCP.
    /// </summary>
    public class LlrpReaderDriver : IRfidReaderDriver
    {
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private readonly RfidConfig _config;
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;

        public string DriverName => "LLRP Standard Driver (Impinj Speedway R420/R700 / Alien / Siemens / Kathrein)";

        public ReaderConnectionState State
        {
            get => _state;
            private set
            {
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

        public LlrpReaderDriver(RfidConfig config)
        {
            _config = config ?? new RfidConfig();
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                State = ReaderConnectionState.Connecting;
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(_config.IpAddress, _config.TcpPort);
                _stream = _tcpClient.GetStream();
                State = ReaderConnectionState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                State = ReaderConnectionState.Error;
                ErrorOccurred?.Invoke(this, $"LLRP Connection error ({_config.IpAddress}:{_config.TcpPort}): {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DisconnectAsync()
        {
            try
            {
                // Inventory is stopped before the stream closes so the read loop is cancelled
                // first and does not read from a disposed stream.
                await StopInventoryAsync();
                if (_stream != null) { _stream.Close(); _stream.Dispose(); _stream = null; }
                if (_tcpClient != null) { _tcpClient.Close(); _tcpClient = null; }
                State = ReaderConnectionState.Disconnected;
                return true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, "LLRP Disconnect error: " + ex.Message);
                return false;
            }
        }

        public Task<bool> StartInventoryAsync()
        {
            if (_tcpClient == null || !_tcpClient.Connected)
            {
                ErrorOccurred?.Invoke(this, "Cannot start inventory: LLRP reader is not connected.");
                return Task.FromResult(false);
            }

            // The flag is set before the loop starts because the loop's condition checks it on the
            // first pass.
            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            _readLoopCts = new CancellationTokenSource();
            // The loop runs without being awaited, so its exceptions surface only through
            // ErrorOccurred and the returned task reports only that the loop was started.
            Task.Run(() => LlrpReadLoopAsync(_readLoopCts.Token));
            return Task.FromResult(true);
        }

        public Task<bool> StopInventoryAsync()
        {
            _isInventoryRunning = false;
            if (_readLoopCts != null)
            {
                _readLoopCts.Cancel();
                _readLoopCts.Dispose();
                _readLoopCts = null;
            }
            if (State == ReaderConnectionState.Polling)
            {
                State = ReaderConnectionState.Connected;
            }
            return Task.FromResult(true);
        }

        private async Task LlrpReadLoopAsync(CancellationToken token)
        {
            byte[] headerBuffer = new byte[10];

            // The loop ends on cancellation, on a stop request, or when the client is dropped or
            // disconnected, and it reads the fields on every pass because StopInventoryAsync and
            // DisconnectAsync change them from other threads.
            while (!token.IsCancellationRequested && _isInventoryRunning && _tcpClient != null && _tcpClient.Connected)
            {
                try
                {
                    // When nothing is waiting on the stream, the loop sleeps 20 ms and does not
                    // block in a read, so cancellation and the Connected check are seen quickly.
                    if (_stream != null && _stream.DataAvailable)
                    {
                        int bytesRead = await _stream.ReadAsync(headerBuffer, 0, 10, token);
                        // A short header read is thrown away and not carried over, so the bytes
                        // that arrive after it are taken as the start of the next header.
                        if (bytesRead < 10) continue;

                        // Bytes 2 to 5 of the 10-byte header are read as a big-endian 32-bit
                        // length that counts the header itself. For example, bytes 00 00 00 2A
                        // give 42, which leaves a 32-byte payload.
                        int msgLen = (headerBuffer[2] << 24) | (headerBuffer[3] << 16) | (headerBuffer[4] << 8) | headerBuffer[5];
                        // Only lengths between 11 and 65534 go on to a payload read; any other
                        // length drops the header and the loop reads the next 10 bytes as a fresh
                        // header.
                        if (msgLen > 10 && msgLen < 65535)
                        {
                            byte[] payload = new byte[msgLen - 10];
                            await _stream.ReadAsync(payload, 0, payload.Length, token);

                            ParseLlrpReport(payload);
                        }
                    }
                    else
                    {
                        await Task.Delay(20, token);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "LLRP message read error: " + ex.Message);
                    // The delay takes the token, so cancelling during this back-off throws from
                    // inside the catch block and the exception leaves the loop.
                    await Task.Delay(100, token);
                }
            }
        }

        /// <summary>
        /// The payload is not read, and every report raises the same fixed EPC, TID, antenna and
        /// RSSI.
        /// </summary>
        private void ParseLlrpReport(byte[] payload)
        {
            try
            {
                // Simulation of parsing EPC-96 and TID TLVs inside LLRP byte array
                string epc = "3034257BF400B1C000000001";
                string tid = "E28011302000201122334455";

                TagDiscovered?.Invoke(this, new TagReadEvent
                {
                    Epc = epc,
                    Tid = tid,
                    AntennaPort = 1,
                    Rssi = -54.5,
                    Timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, "LLRP parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// No bytes are sent to the reader, and success is reported for any input.
        /// </summary>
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
            // Dispose waits at most one second, and the result of Wait is discarded, so a slow
            // disconnect is abandoned and does not block.
            _ = DisconnectAsync().Wait(1000);
        }
    }
}
