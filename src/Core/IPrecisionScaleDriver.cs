/*
 * Defines what every scale driver provides: it connects on a serial port at a baud rate, supports
 * zero and tare, sends readings through WeightChanged, and reports connection changes and errors
 * through the two other events.
 */
using System;
using System.Threading.Tasks;

namespace RfidJewellery.Core
{
    /// <summary>
    /// Abstraction layer for precision weighing scales.
    /// </summary>
    public interface IPrecisionScaleDriver : IDisposable
    {
        string DriverName { get; }
        bool IsConnected { get; }
        decimal LastStableWeightGrams { get; }

        event EventHandler<ScaleReadingEventArgs> WeightChanged;
        event EventHandler<bool> ConnectionStateChanged;
        event EventHandler<string> ErrorOccurred;

        Task<bool> ConnectAsync(string portName, int baudRate = 9600);
        Task<bool> DisconnectAsync();
        Task<bool> ZeroAsync();
        Task<bool> TareAsync();
    }
}
