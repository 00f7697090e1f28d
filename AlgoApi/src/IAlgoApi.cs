using System;
using System.Linq;

namespace AlgoApi
{
    /// <summary>
    /// One of a pair of Command API Interfaces
    /// -- This one contains APIs related specifically to Algo
    /// </summary>
    public interface IAlgoApi
    {
        #region Command Interface control
        /// <summary>
        /// Resets the Command Interface in the fpga to it's simple power up 
        /// state. This allows possible recovery from no response from the 
        /// command interface
        /// </summary>
        void ResetCommandInterface();

        /// <summary>
        /// Waits (polls) until status is not busy until init timeout is reached 
        /// or status value is not busy
        /// before the current timeout. The timeout is set by WRITE_TIMEOUT_REG.
        /// </summary>
        /// <param name="initTimeoutMs">The timeout used to introduce a pause before status is first read.</param>
        /// <param name="statusValue">The current status value after TO or return from busy</param>
        /// <returns>status, True if the state machine is not busy when timed out or status is not busy.</returns>
        bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue);
        #endregion

        #region Framework Interface
        /// <summary>
        /// Reset Assert (Low) / De-Asserts (high)
        /// </summary>
        /// <param name="value">True for De-assert or High, false for Low</param>
        void ResetPin(bool value);

        /// <summary>
        /// Set the Chip Select for Sc-Spi on the first 2 bits of the Pin
        /// </summary>
        /// <param name="value">The value of the chip select: True for De-assert or High, false for Low</param>
        /// <param name="csPinCnt">2 selects CS2; any other value selects CS1</param>
        void ChipSelectPin(bool value, int csPinCnt);

        /// <summary>
        /// Scope signal
        /// </summary>
        /// <param name="value"></param>
        void ScopeSignalPin(bool value);

        /// <summary>
        /// Clock Speed
        /// </summary>
        ClockFrequency ClockSpeed { get; set; }

        /// <summary>
        /// Data Width
        /// </summary>
        DataBusWidth DataWidth { get; set; }

        /// <summary>
        /// Data Mode
        /// </summary>
        DataXferMode DataMode { get; set; }

        /// <summary>
        /// The command parameters carry the opcode and bus settings; the other arguments size and
        /// place the transfer.
        /// </summary>
        spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount);
        spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address);
        spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceoffset);
        /// <summary>
        /// data must be sized by the caller to hold numberOfSlices times pageSize bytes for the
        /// read to fit.
        /// </summary>
        spiApiResponse ReadData(SQspiCommandParameters command, uint memoryOffSet, uint numberOfSlices, uint pageSize, byte[] data, uint timeoutMs);
        apiResponseDetails ReadSpecialData(byte command, uint Length, uint timeout, int delay=0);
        apiResponseDetails ReadSpecialMemory(byte[] command, uint dataLength, uint timeout, int delay);
        spiApiResponse WriteSpecialMemory(byte[] command, byte[] data, uint timeout, int delay);
        /// <summary>
        /// Verify is split into Begin and End; EndVerifyData waits for the result, 9000 ms by
        /// default.
        /// </summary>
        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset);
        spiApiResponse EndVerifyData(uint timeout=9000);

        #endregion

        void SetPin(string pinName, bool pinValue);
        /// <summary>
        /// address is only sent when addressByteCount is above zero; the defaults send a bare
        /// opcode.
        /// </summary>
        bool SendCommand(out uint statusValue, byte command, uint address = 0, uint addressByteCount = 0, int delay = 0);
        // String Conversion Utilities.
        string CreateStringFromBuffer(string startText, byte[] buffer);
        /// <summary>
        /// Swaps byte order of a 32-bit value, e.g. 0x12345678 becomes 0x78563412.
        /// </summary>
        uint ReverseEndian(uint val);
        /// <summary>
        /// Same swap for 16 bits: 0x1234 becomes 0x3412.
        /// </summary>
        ushort ReverseWordEndian(ushort val);

        #region Power and Bias related
        /// <summary>
        /// Voltages are in volts here, while the voltage enums hold hundredths of a volt.
        /// </summary>
        void VccPowerUp(float vccVoltage);  // set Vcc to required level
        void VioPowerUp(float vioVoltage);  // set Vio to required level
        void VccPowerDown();  // turn Vcc off
        void VioPowerDown();  // turn Vio off
        #endregion
    }
}
