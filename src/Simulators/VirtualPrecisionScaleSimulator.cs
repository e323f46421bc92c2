using System;
using System.Threading;
using System.Threading.Tasks;
using RfidJewellery.Core;

namespace RfidJewellery.Simulators
{
    /// <summary>
    /// Stands in for a serial balance, pushing readings as a real device would, at 5 per second
    /// while connected.
    /// </summary>
    public class VirtualPrecisionScaleSimulator : IPrecisionScaleDriver, IDisposable
    {
        private decimal _currentWeight = 5.420m;
        private bool _isStable = true;
        private bool _isConnected = false;
        private CancellationTokenSource _streamCts;

        public string DriverName => "Virtual Precision Scale Simulator (0.001g Lab Balance)";
        public bool IsConnected => _isConnected;
        /// <summary>
        /// Returns the current weight even when it was set as unstable.
        /// </summary>
        public decimal LastStableWeightGrams => _currentWeight;

        public event EventHandler<ScaleReadingEventArgs> WeightChanged;
        public event EventHandler<bool> ConnectionStateChanged;
        public event EventHandler<string> ErrorOccurred;

        public void SetSimulatedWeight(decimal weightGrams, bool isStable = true)
        {
            _currentWeight = weightGrams;
            _isStable = isStable;
            // The raw string always carries a "+" sign, so a negative weight gives "+-" in it
            // while IsNegative is true.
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
        /// Port and baud rate are ignored; connecting always succeeds.
        /// </summary>
        public Task<bool> ConnectAsync(string portName, int baudRate = 9600)
        {
            _isConnected = true;
            ConnectionStateChanged?.Invoke(this, true);

            // Start a continuous background stream simulator like a physical scale
            _streamCts = new CancellationTokenSource();
            // Each call starts a new loop and replaces the token source, so connecting twice
            // leaves the earlier loop running until disconnect clears the connected flag.
            _ = Task.Run(async () =>
            {
                while (!_streamCts.IsCancellationRequested && _isConnected)
                {
                    // Raised on a thread-pool thread, so handlers that touch UI must marshal back.
                    WeightChanged?.Invoke(this, new ScaleReadingEventArgs 
                    { 
                        WeightGrams = _currentWeight, 
                        IsStable = _isStable, 
                        IsNegative = _currentWeight < 0,
                        RawString = $"ST,GS,+{_currentWeight:0000.000}g",
                        Timestamp = DateTime.UtcNow 
                    });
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

        /// <summary>
        /// Zero and tare behave the same here: both set the weight to 0.000 and raise a stable
        /// reading.
        /// </summary>
        public Task<bool> ZeroAsync()
        {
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

        /// <summary>
        /// Disconnect finishes synchronously, so the wait returns at once.
        /// </summary>
        public void Dispose() => DisconnectAsync().Wait(500);
    }
}
