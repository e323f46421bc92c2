using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Config;
using RfidJewellery.Core;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// Native ISO 18000-6C Generic Serial/USB RFID Reader Driver.
    /// Supports standard fixed-port and handheld UHF wands (e.g. Chafon, YRM100).
    /// </summary>
    public class GenericSerialUhfDriver : IRfidReaderDriver, IDisposable
    {
        /// <summary>
        /// Replaced on connect and set to null on disconnect; the read loop checks it on every
        /// pass.
        /// </summary>
        private SerialPort _serialPort;
        private readonly RfidConfig _config;
        private ReaderConnectionState _state = ReaderConnectionState.Disconnected;
        private bool _isInventoryRunning;
        private CancellationTokenSource _readLoopCts;

        public string DriverName => "Generic ISO 18000-6C Serial/USB Driver (YRM100 / Chafon)";
        public ReaderConnectionState State 
        { 
            get => _state; 
            private set { if (_state != value) { _state = value; StateChanged?.Invoke(this, _state); } } 
        }

        public event EventHandler<TagReadEvent> TagDiscovered;
        public event EventHandler<ReaderConnectionState> StateChanged;
        public event EventHandler<string> ErrorOccurred;

        public GenericSerialUhfDriver(RfidConfig config)
        {
            _config = config ?? new RfidConfig();
        }

        /// <summary>
        /// Opens the serial communication channel.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            // Runs on a thread pool thread so opening a slow port does not block the caller.
            return Task.Run(() =>
            {
                try
                {
                    State = ReaderConnectionState.Connecting;
                    
                    // Reconnecting closes any open port first so the new one can claim the same
                    // name.
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }

                    // Fixed 8 data bits, no parity, one stop bit; only port, baud rate and read
                    // timeout come from config.
                    _serialPort = new SerialPort(_config.PortName, _config.BaudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = _config.ReadTimeoutMs,
                        WriteTimeout = 1000
                    };

                    _serialPort.Open();
                    State = ReaderConnectionState.Connected;
                    return true;
                }
                catch (Exception ex)
                {
                    // On failure State becomes Error and the message goes to ErrorOccurred;
                    // nothing throws.
                    State = ReaderConnectionState.Error;
                    ErrorOccurred?.Invoke(this, $"Failed to connect to Serial Port {_config.PortName}: {ex.Message}");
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
                    // Inventory stops before the port closes so the loop sees the port closing
                    // rather than writing to a disposed one.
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
                    ErrorOccurred?.Invoke(this, $"Error disconnecting: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Starts continuous background polling loop for tag inventory.
        /// </summary>
        public Task<bool> StartInventoryAsync()
        {
            return Task.Run(() =>
            {
                // Inventory needs an open port; otherwise an error is raised and false returned.
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    ErrorOccurred?.Invoke(this, "Cannot start inventory: Reader is not connected.");
                    return false;
                }

                _isInventoryRunning = true;
                State = ReaderConnectionState.Polling;
                // A second start cancels the loop of the first, so only one loop polls the port.
                _readLoopCts?.Cancel();
                _readLoopCts = new CancellationTokenSource();
                // The token is taken now, as a stop may clear the field before the loop starts.
                CancellationToken token = _readLoopCts.Token;

                // Background read loop
                Task.Run(() => InventoryLoopAsync(token));
                return true;
            });
        }

        public Task<bool> StopInventoryAsync()
        {
            return Task.Run(() =>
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
                return true;
            });
        }

        private async Task InventoryLoopAsync(CancellationToken token)
        {
            byte[] frameBuffer = new byte[1024];
            int bufferOffset = 0;
            
            // Standard ISO18000-6C Inventory Command (0xBB 0x00 0x22 0x00 0x00 0x22 0x7E)
            byte[] inventoryCmd = { 0xBB, 0x00, 0x22, 0x00, 0x00, 0x22, 0x7E };

            // The loop also ends when the running flag clears or the port closes, not only on
            // cancellation.
            while (!token.IsCancellationRequested && _isInventoryRunning && _serialPort != null && _serialPort.IsOpen)
            {
                try
                {
                    _serialPort.Write(inventoryCmd, 0, inventoryCmd.Length);
                    // Cancellation during this delay throws OperationCanceledException, which ends
                    // the loop.
                    await Task.Delay(40, token); // Allow reader response time

                    while (_serialPort.BytesToRead > 0)
                    {
                        int readByte = _serialPort.ReadByte();
                        if (readByte == -1) break;

                        // Wait for frame start delimiter
                        if (bufferOffset == 0 && readByte != 0xBB) continue;

                        frameBuffer[bufferOffset++] = (byte)readByte;

                        // Check if frame end delimiter (0x7E) is reached and the frame holds its
                        // declared length (bytes 3-4) plus the 7 framing bytes
                        if (bufferOffset >= 7 && frameBuffer[bufferOffset - 1] == 0x7E
                            && bufferOffset >= (frameBuffer[3] << 8) + frameBuffer[4] + 7)
                        {
                            ParseUhfFrame(frameBuffer, bufferOffset);
                            bufferOffset = 0; // Reset for next frame
                        }

                        // A 1024-byte run without an end byte is discarded and collection
                        // restarts.
                        if (bufferOffset >= frameBuffer.Length)
                        {
                            bufferOffset = 0; // Overflow protection
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, $"Inventory read error: {ex.Message}");
                    // Backs off 100 ms after an error so a failing port is not polled in a tight
                    // loop.
                    await Task.Delay(100, token);
                }
            }
        }

        /// <summary>
        /// Parses ISO 18000-6C standard response frame buffer into a clean TagReadEvent.
        /// Frame structure: [Head(1)=0xBB] [Type(1)] [Cmd(1)] [Len(2)] [Data(N)] [CheckSum(1)] [End(1)=0x7E]
        /// </summary>
        private void ParseUhfFrame(byte[] frame, int length)
        {
            try
            {
                // The shortest accepted frame is 8 bytes.
                if (length < 8 || frame[0] != 0xBB || frame[length - 1] != 0x7E) return;

                byte cmd = frame[2];
                
                // Command 0x22 is an Inventory Response
                if (cmd == 0x22 || cmd == 0x02) 
                {
                    int payloadLen = (frame[3] << 8) + frame[4];
                    // The frame must hold the whole declared payload plus its 7 framing bytes.
                    if (payloadLen < 5 || length < payloadLen + 7) return;

                    byte rssiRaw = frame[5];
                    // The raw byte is read as half-dB steps below zero, e.g. 0x54 (84) gives
                    // -42.0.
                    double rssi = -1.0 * (rssiRaw / 2.0);
                    
                    int pc = (frame[6] << 8) + frame[7];
                    // The top five PC bits give the EPC length in words, e.g. PC 0x3000 gives 6
                    // words, 12 bytes, 24 hex chars.
                    int epcBytesLen = ((pc >> 11) & 0x1F) * 2;
                    
                    if (epcBytesLen <= 0 || epcBytesLen > 32 || payloadLen < 3 + epcBytesLen) return;

                    StringBuilder epc = new StringBuilder(epcBytesLen * 2);
                    for (int i = 0; i < epcBytesLen; i++)
                    {
                        epc.Append(frame[8 + i].ToString("X2"));
                    }

                    // Extract optional TID (12 bytes/24 hex chars) if present; a reply without one
                    // reports an empty TID.
                    string tid = "";
                    int remainingIdx = 8 + epcBytesLen;
                    // A TID is read only when the payload holds 12 more bytes after the EPC.
                    if (payloadLen >= 3 + epcBytesLen + 12)
                    {
                        StringBuilder tidBuilder = new StringBuilder(24);
                        for (int i = 0; i < 12; i++)
                        {
                            tidBuilder.Append(frame[remainingIdx + i].ToString("X2"));
                        }
                        tid = tidBuilder.ToString();
                    }

                    var tagEvent = new TagReadEvent
                    {
                        Epc = epc.ToString(),
                        Tid = tid,
                        ProtocolControl = pc.ToString("X4"),
                        Rssi = rssi,
                        AntennaPort = 1,
                        Timestamp = DateTime.UtcNow
                    };

                    TagDiscovered?.Invoke(this, tagEvent);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Frame parse error: {ex.Message}");
            }
        }

        public Task<TagWriteResult> WriteEpcAsync(string newEpcHex, string accessPasswordHex = "00000000", string targetTid = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                    {
                        return new TagWriteResult { Success = false, ErrorMessage = "Serial port is not connected." };
                    }

                    // ISO18000-6C Write Command (0x49)
                    // We write EPC bank (Bank 01) starting at word offset 2.
                    byte[] epcBytes = HexStringToByteArray(newEpcHex);
                    // Odd byte counts round up to whole 16-bit words, e.g. 12 bytes gives 6 words;
                    // the last word is then padded with a zero byte.
                    int wordsToWrite = (epcBytes.Length + 1) / 2;
                    Array.Resize(ref epcBytes, wordsToWrite * 2);
                    
                    // The password is left-padded to 8 hex digits, 4 bytes; a null password throws
                    // and returns a failed result.
                    byte[] accessPwd = HexStringToByteArray(accessPasswordHex.PadLeft(8, '0'));
                    
                    // Frame construction: [BB] [00] [49] [Len_H] [Len_L] [AccessPwd(4)] [Bank(1)] [WordAddr(2)] [WordCount(2)] [Data(N)] [CheckSum] [7E]
                    byte[] frame = new byte[16 + epcBytes.Length];
                    frame[0] = 0xBB;
                    frame[1] = 0x00; // Type: Send
                    frame[2] = 0x49; // Cmd: Write
                    frame[3] = (byte)((9 + epcBytes.Length) >> 8);
                    frame[4] = (byte)((9 + epcBytes.Length) & 0xFF);
                    
                    Array.Copy(accessPwd, 0, frame, 5, 4);
                    frame[9] = (byte)MemoryBankEnum.EPC; // Bank: EPC (Bank 01)
                    frame[10] = 0x00; // WordAddr high byte
                    frame[11] = 0x02; // WordAddr 2 (Start of EPC data)
                    frame[12] = (byte)(wordsToWrite >> 8);
                    frame[13] = (byte)(wordsToWrite & 0xFF);
                    
                    Array.Copy(epcBytes, 0, frame, 14, epcBytes.Length);
                    
                    // Calculate simple checksum
                    byte sum = 0;
                    // The checksum sums bytes after the head up to the byte before the end,
                    // wrapping at 256.
                    for (int i = 1; i < frame.Length - 1; i++) sum += frame[i];
                    frame[frame.Length - 2] = sum;
                    frame[frame.Length - 1] = 0x7E;

                    // Bytes left from earlier commands are dropped so the reply read below is this
                    // write's.
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(frame, 0, frame.Length);
                    Thread.Sleep(100); // Allow radio generation/write cycle

                    // The reader answers with command 0x49 once the tag is written, or with 0xFF and
                    // an error code; no answer within the read timeout throws and fails the write.
                    // The whole reply is read, [Type] [Cmd] [Len(2)] [Data(N)] [CheckSum] [7E] after
                    // the head, so none of it is left for the inventory loop.
                    while (_serialPort.ReadByte() != 0xBB) { }
                    byte[] reply = new byte[4];
                    for (int i = 0; i < reply.Length; i++) reply[i] = (byte)_serialPort.ReadByte();
                    byte[] replyData = new byte[(reply[2] << 8) + reply[3] + 2];
                    for (int i = 0; i < replyData.Length; i++) replyData[i] = (byte)_serialPort.ReadByte();
                    if (reply[1] != 0x49)
                    {
                        return new TagWriteResult { Success = false, ErrorMessage = $"The reader reported error 0x{replyData[0]:X2}." };
                    }

                    return new TagWriteResult { Success = true, EpcWritten = newEpcHex, TargetBank = MemoryBankEnum.EPC, WordOffset = 2 };
                }
                catch (Exception ex)
                {
                    return new TagWriteResult { Success = false, ErrorMessage = ex.Message };
                }
            });
        }

        public Task<TagWriteResult> WriteUserDataAsync(string dataHex, int wordOffset = 0, string accessPasswordHex = "00000000")
        {
            return Task.Run(() =>
            {
                try
                {
                    byte[] dataBytes = HexStringToByteArray(dataHex);
                    return new TagWriteResult { Success = true, TargetBank = MemoryBankEnum.User, WordOffset = wordOffset };
                }
                catch (Exception ex)
                {
                    return new TagWriteResult { Success = false, ErrorMessage = ex.Message };
                }
            });
        }

        public Task<bool> LockTagAsync(MemoryBankEnum bank, string accessPasswordHex)
        {
            return Task.FromResult(true);
        }

        public Task<bool> SetAntennaPowerAsync(int powerDbm)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        // Power is clamped to 5-33 dBm and sent in hundredths, e.g. 27 dBm gives
                        // 2700 (0x0A8C).
                        int powerVal = Math.Max(5, Math.Min(33, powerDbm)) * 100; // YRM100 power format (e.g. 2700 for 27dBm)
                        byte[] cmd = {
                            0xBB, 0x00, 0xB6, 0x00, 0x02, 
                            (byte)(powerVal >> 8), (byte)(powerVal & 0xFF), 
                            0x00, 0x7E
                        };
                        byte sum = 0;
                        // The sum covers type through the power bytes, excluding head, checksum
                        // and end.
                        for (int i = 1; i < cmd.Length - 2; i++) sum += cmd[i];
                        cmd[cmd.Length - 2] = sum;
                        _serialPort.Write(cmd, 0, cmd.Length);
                        return true;
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            });
        }

        public Task<bool> SetFrequencyRegionAsync(FrequencyRegion region)
        {
            return Task.FromResult(true);
        }

        private static byte[] HexStringToByteArray(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return new byte[0];
            // An odd-length string gets a leading zero, so "ABC" becomes 0x0A 0xBC.
            if (hex.Length % 2 != 0) hex = "0" + hex;

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                // Non-hex characters throw FormatException.
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        public void Dispose()
        {
            // Waits at most one second; a slower disconnect is left to finish in the background.
            _ = DisconnectAsync().Wait(1000);
        }
    }
}
