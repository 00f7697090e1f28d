// Stand-in for the programmer framework's SPI algorithm settings (AlgoDioBase): the values an
// algorithm hands its operations.
using AlgoApi;

namespace AlgoDioBase
{
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public long OtpPageSize { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public DataBusWidth DataWidth { get; set; }
        public DataXferMode DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public byte StatusRegisterMask { get; set; }

        /// <summary>
        /// The unique ID read from the device.
        /// </summary>
        public byte[] UniqueId { get; set; }

        /// <summary>
        /// The kind of job running, which register operations act on.
        /// </summary>
        public JobOperation JobOperation { get; set; }
    }
}
