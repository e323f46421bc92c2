using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;

namespace RfidJewellery.Drivers
{
    /// <summary>
    /// RS-232 serial port driver for high precision jewellery scales.
    /// Parses ASCII formats such as "ST,+  001.234 g", "US,+  001.234 g", "+001.234g", and "G+001.234".
    /// </summary>
    public class PrecisionScaleDriver : IPrecisionScaleDriver
    {
        private SerialPort _serialPort;
        private CancellationTokenSource _streamCts;
        /// <summary>
        /// The prefix and unit are optional and the first match is used, so the first group is the
        /// first number in the line and the second its unit. For example, "ST,+  001.234 g" and
        /// "+001.234g" both give 1.234 in grams.
        /// </summary>
        private readonly Regex _continuousRegex = new Regex(@"(?:ST|US|GS|WN|NET|GROSS|S|D|G)?[\s,:]*([+-]?\d+\.?\d*)\s*(g|G|kg|KG|ct|CT|oz|OZ)?", 
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string DriverName => "Universal Precision Scale Driver (0.001g Essae / Ohaus / CAS / Shimadzu)";
        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;
        public decimal LastStableWeightGrams { get; private set; } = 0.000m;
        
        public event EventHandler<ScaleReadingEventArgs> WeightChanged;
        public event EventHandler<bool> ConnectionStateChanged;
        public event EventHandler<string> ErrorOccurred;

        public Task<bool> ConnectAsync(string portName, int baudRate = 9600)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Reconnecting cancels the old read loop and closes the old port, so only the new
                    // loop reads the new port.
                    _streamCts?.Cancel();
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }

                    _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 1000,
                        WriteTimeout = 1000,
                        DtrEnable = true,
                        RtsEnable = true
                    };
                    _serialPort.Open();
                    ConnectionStateChanged?.Invoke(this, true);

                    _streamCts = new CancellationTokenSource();
                    // The loop is started without being awaited, and it stops when the token is
                    // cancelled or the port closes.
                    Task.Run(() => ContinuousReadLoopAsync(_streamCts.Token));
                    return true;
                }
                catch (Exception ex)
                {
                    ConnectionStateChanged?.Invoke(this, false);
                    ErrorOccurred?.Invoke(this, $"Failed to connect to digital scale on {portName}: {ex.Message}");
                    return false;
                }
            });
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Cancelling before the port is closed lets the loop see the token before
                    // ReadLine fails on the closed port.
                    if (_streamCts != null)
                    {
                        _streamCts.Cancel();
                        _streamCts.Dispose();
                        _streamCts = null;
                    }

                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPort = null;
                    }
                    ConnectionStateChanged?.Invoke(this, false);
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Error disconnecting scale: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> ZeroAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        // Standard scale zero command: 'Z' + CR + LF
                        byte[] cmd = Encoding.ASCII.GetBytes("Z\r\n");
                        _serialPort.Write(cmd, 0, cmd.Length);
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Failed to zero scale: " + ex.Message);
                    return false;
                }
            });
        }

        public Task<bool> TareAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (_serialPort != null && _serialPort.IsOpen)
                    {
                        // Standard scale tare command: 'T' + CR + LF
                        byte[] cmd = Encoding.ASCII.GetBytes("T\r\n");
                        _serialPort.Write(cmd, 0, cmd.Length);
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Failed to tare scale: " + ex.Message);
                    return false;
                }
            });
        }

        private async Task ContinuousReadLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _serialPort != null && _serialPort.IsOpen)
            {
                try
                {
                    // ReadLine waits for up to the 1 s ReadTimeout, so a cancellation is noticed
                    // within about a second.
                    string line = _serialPort.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        ParseScaleLine(line.Trim());
                    }
                }
                catch (TimeoutException) { /* Suppress timeout, loop waits for next burst */ }
                // A read that fails because a disconnect closed the port ends the loop quietly.
                catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, "Scale stream error: " + ex.Message);
                    // Back-off is 100 ms. Cancelling during the delay throws from inside the
                    // catch, which ends the loop.
                    await Task.Delay(100, token);
                }
            }
        }

        public void ParseScaleLine(string rawLine)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawLine)) return;

                // 1. Determine Stability flag:
                // Format 'ST' or no '?' indicates steady/stable mode. 'US' or '?' indicates dynamic/unstable.
                bool isStable = rawLine.Contains("ST") || (!rawLine.Contains("US") && !rawLine.Contains("?"));

                // 2. Determine Sign
                bool isNegative = rawLine.Contains("-");

                // 3. Extract numeric weight using optimized Regex capture
                var match = _continuousRegex.Match(rawLine);
                // A line with no number that parses is dropped without raising any event or error.
                // The scale always sends '.' as its decimal point, whatever the culture of the PC.
                if (match.Success && decimal.TryParse(match.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedWeight))
                {
                    // Kilograms, carats and ounces are converted, so the weight is always in grams.
                    switch (match.Groups[2].Value.ToLowerInvariant())
                    {
                        case "kg": parsedWeight *= 1000m; break;
                        case "ct": parsedWeight *= 0.2m; break;
                        case "oz": parsedWeight *= 28.349523125m; break;
                    }

                    // Apply sign
                    if (isNegative && parsedWeight > 0m)
                    {
                        parsedWeight = -parsedWeight;
                    }

                    // Only stable readings update LastStableWeightGrams. Unstable ones are still
                    // raised through WeightChanged.
                    if (isStable)
                    {
                        LastStableWeightGrams = parsedWeight;
                    }

                    var args = new ScaleReadingEventArgs
                    {
                        WeightGrams = parsedWeight,
                        IsStable = isStable,
                        IsNegative = isNegative,
                        RawString = rawLine,
                        Timestamp = DateTime.UtcNow
                    };

                    WeightChanged?.Invoke(this, args);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Scale parse error on line '{rawLine}': " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Dispose waits at most one second, and the outcome of the disconnect is ignored.
            _ = DisconnectAsync().Wait(1000);
        }
    }
}
