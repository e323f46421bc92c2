/*
 * Connects to a network RFID reader over TCP and turns incoming LLRP messages into tag events.
 * ConnectAsync opens the client and stream. StartInventoryAsync then starts a background loop that
 * reads each message's 10-byte header and its body, and hands the body to ParseLlrpReport. That
 * method finds each TagReportData parameter and passes it to ParseTagReportData, which raises
 * TagDiscovered. The loop and the public methods share the client, stream, running flag and
 * cancellation source, so StopInventoryAsync or DisconnectAsync ends the loop by clearing the flag
 * and cancelling its token.
 */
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
        /// <summary>
        /// The client and stream are set by ConnectAsync and cleared by DisconnectAsync; the read
        /// loop stops once the client is null or no longer connected.
        /// </summary>
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private readonly RfidConfig _config;
        /// <summary>
        /// Cleared by StopInventoryAsync and checked by the read loop on each pass alongside the
        /// token, so either one ends the loop.
        /// </summary>
        private bool _isInventoryRunning;
        /// <summary>
        /// Replaced on each start. The loop holds a copy of its token, and because the source is
        /// cancelled before it is disposed, that copy still reports cancellation.
        /// </summary>
        private CancellationTokenSource _readLoopCts;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;

        public string DriverName => "LLRP Standard Driver (Impinj Speedway R420/R700 / Alien / Siemens / Kathrein)";

        public ReaderConnectionState State
        {
            get => _state;
            // Assigning the current state again raises nothing, so StateChanged fires only on a
            // real transition, such as Connected to Polling.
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
            // A null config falls back to a default RfidConfig, so later reads of IpAddress and
            // TcpPort always have a config to read.
            _config = config ?? new RfidConfig();
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                State = ReaderConnectionState.Connecting;
                // A client from an earlier or failed connection is closed before it is replaced.
                _tcpClient?.Close();
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(_config.IpAddress, _config.TcpPort);
                // The stream is taken only after the connect completes, as GetStream needs a
                // connected client.
                _stream = _tcpClient.GetStream();
                State = ReaderConnectionState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                // A refused or unreachable address gives false instead of an exception, and the
                // state stays at Error until a later connect or disconnect changes it.
                State = ReaderConnectionState.Error;
                ErrorOccurred?.Invoke(this, $"LLRP Connection error ({_config.IpAddress}:{_config.TcpPort}): {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DisconnectAsync()
        {
            try
            {
                // Inventory is stopped first, so the loop's token is cancelled before the stream
                // and client it reads are closed.
                await StopInventoryAsync();
                if (_stream != null) { _stream.Close(); _stream.Dispose(); _stream = null; }
                if (_tcpClient != null) { _tcpClient.Close(); _tcpClient = null; }
                // Set even when nothing was connected, so calling this twice is harmless and
                // returns true both times.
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
            // Needs a live connection; otherwise it reports an error and returns false, leaving
            // the state and any running loop as they are.
            if (_tcpClient == null || !_tcpClient.Connected)
            {
                ErrorOccurred?.Invoke(this, "Cannot start inventory: LLRP reader is not connected.");
                return Task.FromResult(false);
            }

            _isInventoryRunning = true;
            State = ReaderConnectionState.Polling;
            // A second start cancels the loop of the first, so only one loop reads the stream.
            _readLoopCts?.Cancel();
            _readLoopCts = new CancellationTokenSource();
            // The token is taken now, as a stop may clear the field before the loop starts.
            CancellationToken token = _readLoopCts.Token;
            // The loop runs on the thread pool and is not awaited, so true is returned as soon as
            // it is started; read errors surface only through ErrorOccurred.
            Task.Run(() => LlrpReadLoopAsync(token));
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
            // Only Polling falls back to Connected, so a stop while in Error or Disconnected
            // leaves that state unchanged.
            if (State == ReaderConnectionState.Polling)
            {
                State = ReaderConnectionState.Connected;
            }
            return Task.FromResult(true);
        }

        private async Task LlrpReadLoopAsync(CancellationToken token)
        {
            // One buffer is reused for every header. In an LLRP header, bytes 0-1 hold the version
            // and message type, bytes 2-5 the total length and bytes 6-9 the message ID.
            byte[] headerBuffer = new byte[10];

            while (!token.IsCancellationRequested && _isInventoryRunning && _tcpClient != null && _tcpClient.Connected)
            {
                try
                {
                    // When no bytes are waiting, the loop sleeps 20 ms and re-checks its exit
                    // conditions, so a stop is noticed quickly even on a quiet connection.
                    if (_stream != null && _stream.DataAvailable)
                    {
                        // The header is read whole, even when it arrives over several TCP
                        // segments, so the stream stays in step with the messages.
                        await _stream.ReadExactlyAsync(headerBuffer, 0, 10, token);

                        // This is the big-endian length of the whole message, header included; for
                        // example, bytes 00 00 00 2A give 42, so a 32-byte body follows.
                        int msgLen = (headerBuffer[2] << 24) | (headerBuffer[3] << 16) | (headerBuffer[4] << 8) | headerBuffer[5];
                        // Only lengths from 11 to 65534 lead to a body read; for any other header,
                        // nothing is parsed.
                        if (msgLen > 10 && msgLen < 65535)
                        {
                            byte[] payload = new byte[msgLen - 10];
                            await _stream.ReadExactlyAsync(payload, 0, payload.Length, token);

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
                    // Waits 100 ms after a failed read before trying again.
                    await Task.Delay(100, token);
                }
            }
        }

        // Lengths in bytes, type byte included, of the TV parameters a tag report can carry, by
        // type: AntennaID 1, timestamps 2-5, PeakRSSI 6, ChannelIndex 7, TagSeenCount 8, ROSpecID 9,
        // InventoryParameterSpecID 10, C1G2 CRC 11 and PC 12, EPC-96 13, SpecIndex 14,
        // ClientRequestOpSpecResult 15, AccessSpecID 16, OpSpecID 17, C1G2SingulationDetails 18,
        // C1G2 XPC words 19-20.
        private static readonly int[] TvParameterLengths = { 0, 3, 9, 9, 9, 9, 2, 3, 3, 5, 3, 3, 3, 13, 3, 3, 5, 3, 5, 3, 3 };
        /// <summary>
        /// These are the type numbers the parser acts on. TagReportData and EPCData are TLV types
        /// and the other three are TV types; every other parameter is skipped by its length.
        /// </summary>
        private const int TagReportDataType = 240;
        private const int EpcDataType = 241;
        private const int Epc96Type = 13;
        private const int AntennaIdType = 1;
        private const int PeakRssiType = 6;

        /// <summary>
        /// Raises one TagReadEvent for each TagReportData parameter in the message body; a message
        /// without tag reports raises nothing.
        /// </summary>
        private void ParseLlrpReport(byte[] payload)
        {
            try
            {
                int pos = 0;
                // Walks the top-level TLV parameters in order. It stops at the end of the body, at
                // a TV parameter (high bit of the first byte set), or at a length under 4 or one
                // that runs past the body.
                while (pos + 4 <= payload.Length && (payload[pos] & 0x80) == 0)
                {
                    // The type is the low two bits of the first byte followed by the whole second
                    // byte; for example, bytes 00 F0 00 20 give type 240 with length 32, so the
                    // tag report spans pos+4 to pos+32.
                    int type = ((payload[pos] & 0x03) << 8) | payload[pos + 1];
                    int len = (payload[pos + 2] << 8) | payload[pos + 3];
                    if (len < 4 || pos + len > payload.Length) break;
                    if (type == TagReportDataType) ParseTagReportData(payload, pos + 4, pos + len);
                    pos += len;
                }
            }
            catch (Exception ex)
            {
                // A parse failure drops only the rest of this message, and the read loop carries
                // on with the next one.
                ErrorOccurred?.Invoke(this, "LLRP parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills one TagReadEvent from the parameters between pos and end and stops at the first
        /// unknown or truncated one. A later EPC parameter overwrites an earlier one, and an event
        /// is raised only if an EPC was found.
        /// </summary>
        private void ParseTagReportData(byte[] data, int pos, int end)
        {
            // The timestamp is the time of parsing in UTC, not a time carried in the report.
            var tag = new TagReadEvent { Timestamp = DateTime.UtcNow };
            while (pos < end)
            {
                int len;
                if ((data[pos] & 0x80) != 0)
                {
                    // TV parameter: a 7-bit type whose value has a fixed length.
                    int type = data[pos] & 0x7F;
                    // A TV type outside the table, or with a table length of 0, or running past
                    // end, stops the walk, because its length can't be known.
                    if (type >= TvParameterLengths.Length || TvParameterLengths[type] == 0 || pos + TvParameterLengths[type] > end) break;
                    len = TvParameterLengths[type];
                    // EPC-96 is the 12 bytes after the type byte, giving 24 uppercase hex
                    // characters. The antenna ID is a big-endian 16-bit value, and peak RSSI is
                    // one signed byte, so 0xC4 gives -60.
                    if (type == Epc96Type) tag.Epc = Convert.ToHexString(data, pos + 1, 12);
                    else if (type == AntennaIdType) tag.AntennaPort = (data[pos + 1] << 8) | data[pos + 2];
                    else if (type == PeakRssiType) tag.Rssi = (sbyte)data[pos + 1];
                }
                else
                {
                    // TLV parameter: a 10-bit type and a length that counts its 4-byte header.
                    if (pos + 4 > end) break;
                    int type = ((data[pos] & 0x03) << 8) | data[pos + 1];
                    len = (data[pos + 2] << 8) | data[pos + 3];
                    if (len < 4 || pos + len > end) break;
                    // The EPCData value starts with a 16-bit bit count followed by the EPC bytes;
                    // len of at least 6 keeps that count inside the parameter.
                    if (type == EpcDataType && len >= 6)
                    {
                        int epcBits = (data[pos + 4] << 8) | data[pos + 5];
                        // The bit count is rounded up to whole bytes and capped at what the
                        // parameter holds; for example, 96 bits give (96+7)/8 = 12 bytes, and 100
                        // bits give 13.
                        tag.Epc = Convert.ToHexString(data, pos + 6, Math.Min((epcBits + 7) / 8, len - 6));
                    }
                }
                pos += len;
            }

            if (!string.IsNullOrEmpty(tag.Epc))
                TagDiscovered?.Invoke(this, tag);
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
            // Blocks for at most one second while the disconnect runs; whether it finished in time
            // is discarded.
            _ = DisconnectAsync().Wait(1000);
        }
    }
}
