using System;

namespace RfidJewellery.Services
{
    /// <summary>
    /// Turns a tag's signal strength into the Geiger locator's proximity gauge.
    /// </summary>
    public class GeigerLocatorService
    {
        /// <summary>
        /// Linear from 0 at farDbm to 100 at nearDbm, clamped outside them: with -80 and -30, -55
        /// dBm gives 50.
        /// </summary>
        public double CalculateProximityPercent(double rssi, double farDbm, double nearDbm)
        {
            double percent = (rssi - farDbm) / (nearDbm - farDbm) * 100.0;
            return Math.Max(0.0, Math.Min(100.0, percent));
        }
    }
}
