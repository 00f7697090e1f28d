// Stand-in for the programmer framework's hardware interfaces (DataIO.Viper.Fpga and
// DataIO.Viper.DriverInterface.Driver): only the members that the algorithms and the FPGA API call.

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// One 32-bit register of the FPGA.
    /// </summary>
    public interface IRegister
    {
        uint Read();
        void Write(uint value);

        /// <summary>
        /// Writes the low bitCount bits of value at startBit, leaving the other bits as they are.
        /// </summary>
        void WriteBitMask(uint value, int startBit, int bitCount);
    }

    /// <summary>
    /// The FPGA behind one DUT site.
    /// </summary>
    public interface IHardware
    {
        IRegister GetRegister(int index);
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    using DataIO.Viper.Fpga;

    /// <summary>
    /// The states a site's display shows.
    /// </summary>
    public enum DutState { Idle, Busy, Pass, Error }

    /// <summary>
    /// One device under test.
    /// </summary>
    public interface IDut
    {
        int Id { get; }
    }

    /// <summary>
    /// The data buffers of the FPGA: the input buffer the state machine writes or compares from,
    /// and the output buffer it reads into.
    /// </summary>
    public interface IDutData
    {
        void WriteToDuts(int[] dutIds, byte[] data, int length);
        void ReadFromDut(int dutId, byte[] data);
    }

    /// <summary>
    /// One pin of the socket.
    /// </summary>
    public interface IPinResource
    {
        string PinName { get; }
        void SetPin(IDut dut, IHardwareControl control, bool value);
    }

    /// <summary>
    /// The programmer board: its pins, socket checks, display and power.
    /// </summary>
    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }

        /// <summary>
        /// Returns the pins of the list that are not connected to the device.
        /// </summary>
        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);

        void SetDutDisplay(IDut dut, DutState state);
        bool IsDutEmpty(IDut dut);
        void VccPowerUp(IDut dut, float voltage);
        void VioPowerUp(IDut dut, float voltage);
        void VccPowerDown(IDut dut);
        void VioPowerDown(IDut dut);
    }

    /// <summary>
    /// What the framework calls to set up an algorithm on a site.
    /// </summary>
    public interface IDutFpga
    {
        Stream FpgaBitStream { get; }
        IHardwareControl ConstructHardwareControl(IHardware controlHardware);
        void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
    }

    /// <summary>
    /// The socket tests the framework runs before a job.
    /// </summary>
    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();
        bool DoEmptySocketTest();
    }
}
