/*
 * Simulates a precision balance that streams weight readings without hardware. A weight and a
 * stability flag, guarded by a lock, are set by SetSimulatedWeight, ZeroAsync or TareAsync, and
 * each of these raises WeightChanged at once. ConnectAsync starts a background loop that re-sends
 * the current reading every 200 ms until DisconnectAsync clears the connected flag and cancels its
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;

namespace RfidJewellery.Simulators
{
    public class VirtualPrecisionScaleSimulator : IPrecisionScaleDriver, IDisposable
    {
        /// <summary>
        /// Starts at 5.420 g and stable, so a freshly connected simulator streams a nonzero reading
        /// straight away.
        /// </summary>
        private decimal _currentWeight = 5.420m;
        private bool _isStable = true;
        private bool _isConnected = false;
        private CancellationTokenSource _streamCts;
        /// <summary>
        /// Held while the weight and its stability are written or read together, so the stream
        /// loop never sends one without the other.
        /// </summary>
        private readonly object _weightLock = new object();

        public string DriverName => "Virtual Precision Scale Simulator (0.001g Lab Balance)";
        public bool IsConnected => _isConnected;
        /// <summary>
        /// Returns the current weight whatever the stability flag says.
        /// </summary>
        public decimal LastStableWeightGrams => _currentWeight;

        public event EventHandler<ScaleReadingEventArgs> WeightChanged;
        public event EventHandler<bool> ConnectionStateChanged;
        public event EventHandler<string> ErrorOccurred;

        public void SetSimulatedWeight(decimal weightGrams, bool isStable = true)
        {
            lock (_weightLock)
            {
                _currentWeight = weightGrams;
                _isStable = isStable;
            }
            // The raw string mimics a scale line with four integer digits and three decimals, so
            // 5.42 g gives "ST,GS,+0005.420g".
            WeightChanged?.Invoke(this, new ScaleReadingEventArgs 
            { 
                WeightGrams = _currentWeight, 
                IsStable = _isStable, 
                IsNegative = _currentWeight < 0,
                RawString = $"ST,GS,+{_currentWeight:0000.000}g",
                Timestamp = DateTime.UtcNow 
            });
        }

        /// <summary>
        /// The port name and baud rate are ignored. The call always succeeds and raises
        /// ConnectionStateChanged(true) before the loop starts.
        /// </summary>
        public Task<bool> ConnectAsync(string portName, int baudRate = 9600)
        {
            _isConnected = true;
            ConnectionStateChanged?.Invoke(this, true);

            // Start a continuous background stream simulator like a physical scale
            // Each call cancels the earlier loop and starts a new one with its own token, so
            // connecting twice, or again soon after a disconnect, leaves one loop running.
            _streamCts?.Cancel();
            _streamCts = new CancellationTokenSource();
            CancellationToken token = _streamCts.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested && _isConnected)
                {
                    decimal weight;
                    bool isStable;
                    // Both values are copied under the lock in one step, so a streamed reading
                    // never pairs a new weight with an old stability flag.
                    lock (_weightLock) { weight = _currentWeight; isStable = _isStable; }
                    WeightChanged?.Invoke(this, new ScaleReadingEventArgs 
                    { 
                        WeightGrams = weight, 
                        IsStable = isStable, 
                        IsNegative = weight < 0,
                        RawString = $"ST,GS,+{weight:0000.000}g",
                        Timestamp = DateTime.UtcNow 
                    });
                    // This delay takes no token, so after a disconnect the loop may run up to 200
                    // ms longer before it checks the flags and exits.
                    await Task.Delay(200); // 5 Hz stream rate
                }
            });

            return Task.FromResult(true);
        }

        public Task<bool> DisconnectAsync()
        {
            _isConnected = false;
            _streamCts?.Cancel();
            ConnectionStateChanged?.Invoke(this, false);
            return Task.FromResult(true);
        }

        public Task<bool> ZeroAsync()
        {
            // Zero and tare act the same here: the weight drops to 0.000 g, stable, and a reading
            // is raised at once.
            _currentWeight = 0.000m;
            SetSimulatedWeight(0.000m, true);
            return Task.FromResult(true);
        }

        public Task<bool> TareAsync()
        {
            _currentWeight = 0.000m;
            SetSimulatedWeight(0.000m, true);
            return Task.FromResult(true);
        }

        public void Dispose() => DisconnectAsync().Wait(500);
    }
}
