/*
 * Holds the anti-fraud, exit-gate and alerting settings as settable properties with built-in
 * defaults, so a new instance works as it is and callers can override any field. RfidReaderManager
 * creates one in its constructor and replaces it only when InitializeAsync receives a non-null
 * instance.
 */
namespace RfidJewellery.Config
{
    public class AntiFraudConfig
    {
        // ─── ANTI-FRAUD SWITCHES ────────────────────────────────────────────
        public bool EnableZeroTrustVerification { get; set; } = true;
        public bool EnableTidSiliconCheck { get; set; } = true;
        public bool EnableLiveWeightValidation { get; set; } = true;
        public decimal ScaleWeightToleranceGrams { get; set; } = 0.020m; // 20 milligram tolerance
        public bool EnableBarcodeOpticalMatch { get; set; } = true;
        public bool EnableTamperInlayDetection { get; set; } = true;

        // ─── EXIT GATE EAS SECURITY ─────────────────────────────────────────
        public bool EnableExitGateEasMonitoring { get; set; } = true;
        public bool LockPosOnFraud { get; set; } = true;
        public bool RequireManagerPinToOverride { get; set; } = true;
        public string ManagerMasterPinHash { get; set; } = "1234"; // Plaintext placeholder for demo

        // ─── ALERTING & CCTV SNAPSHOTS ──────────────────────────────────────
        public bool SoundAudibleAlarm { get; set; } = true;
        public bool TriggerGpioSirenRelay { get; set; } = false;
        /// <summary>
        /// Measured in milliseconds, so the default 3000 is three seconds. The relay switch above
        /// defaults to off.
        /// </summary>
        public int SirenRelayDurationMs { get; set; } = 3000;

        // Remote CCTV HTTP Camera Snapshot
        public bool CaptureCctvSnapshot { get; set; } = false;
        public string CctvCameraSnapshotUrl { get; set; } = "http://192.168.1.50/cgi-bin/snapshot.cgi";
        public string CctvCameraUsername { get; set; } = "";
        public string CctvCameraPassword { get; set; } = "";
        public string SnapshotSaveDirectory { get; set; } = "";
        /// <summary>
        /// Measured in whole seconds, unlike the siren duration, which is in milliseconds.
        /// </summary>
        public int CctvTimeoutSeconds { get; set; } = 4;
    }
}
