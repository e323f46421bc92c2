using System.Text;

namespace RfidJewellery.Config
{
    /// <summary>
    /// These numeric values pick the driver in RfidReaderManager; an unlisted value falls back to
    /// the generic serial driver.
    /// </summary>
    public enum RfidReaderType
    {
        GenericSerialUsb = 0,        // Direct RS232/USB fixed reader
        LlrpStandard = 1,            // LLRP over TCP/IP
        ZebraHandheld = 2,           // Zebra reader
        ThingMagic = 3,              // ThingMagic reader
        Chainway = 4,                // Chainway reader
        BluetoothSppBle = 5,         // Bluetooth SPP / BLE
        VirtualSimulator = 6         // Offline testing & demo simulator
    }

    public enum FrequencyRegion
    {
        India_WPC = 0,               // India (865-867 MHz)
        FCC_NorthAmerica = 1,        // FCC (902-928 MHz)
        ETSI_Europe = 2,             // ETSI EN 302 208 (865-868 MHz)
        TRA_MiddleEast = 3,          // Middle East
        China_SRRC = 4,              // China (840-845 MHz / 920-925 MHz)
        TELEC_Japan = 5,             // Japan
        KCC_Korea = 6,               // South Korea
        ACMA_Australia = 7,          // Australia (920-926 MHz)
        ANATEL_Brazil = 8            // Brazil
    }

    public enum EpcEncodingScheme
    {
        Sgtin96_Jewelry = 0,         // SGTIN-96 per GS1 EPC Tag Data Standard
        CustomHex = 1,               // Fully custom HEX string
        RawAscii = 2                 // Custom barcode or raw alphanumerical data
    }

    public class RfidConfig
    {
        public bool IsEnabled { get; set; } = true;

        // Hardware Reader Configuration
        public RfidReaderType ReaderType { get; set; } = RfidReaderType.GenericSerialUsb;
        /// <summary>
        /// The Bluetooth driver also opens this port name with this baud rate, using 8 data bits,
        /// no parity and 1 stop bit.
        /// </summary>
        public string PortName { get; set; } = "COM3";
        public int BaudRate { get; set; } = 115200;
        public string IpAddress { get; set; } = "192.168.1.100";
        public int TcpPort { get; set; } = 5084;
        public string BluetoothAddress { get; set; } = "";

        // Region & Power Settings
        public FrequencyRegion Region { get; set; } = FrequencyRegion.India_WPC;
        public int AntennaPowerDbm { get; set; } = 20;          // Counter front power (+20 dBm)
        public int NearFieldPowerDbm { get; set; } = 8;        // Tray/backroom power (+8 dBm)
        public int GateAntennaPowerDbm { get; set; } = 28;     // Exit gate EAS antennas (+28 dBm)
        /// <summary>
        /// This is a bit mask, one bit per antenna port, so the default value 1 selects only the
        /// first port.
        /// </summary>
        public int AntennaPortMask { get; set; } = 1;           // Port 0x01
        public int ReadTimeoutMs { get; set; } = 500;
        public bool AutoReconnect { get; set; } = true;
        public int ReconnectIntervalSec { get; set; } = 5;

        // Encoding Strategy
        public EpcEncodingScheme EncodingScheme { get; set; } = EpcEncodingScheme.Sgtin96_Jewelry;
        public string CompanyPrefix { get; set; } = "8901234"; // Mock GS1 / BIS assigned prefix
        /// <summary>
        /// Access and kill passwords are eight hex digits, which is 32 bits.
        /// </summary>
        public string DefaultAccessPasswordHex { get; set; } = "00000000";
        public string DefaultKillPasswordHex { get; set; } = "00000000";

        // Audio & Visual Feedback
        public bool BeepOnTagRead { get; set; } = true;
        public int RssiFilterThreshold { get; set; } = -80;     // Minimum RSSI dBm to count towards anti-theft inventory
    }
}
