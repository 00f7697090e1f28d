using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoApi
{
    /// <summary>
    /// Drives one DUT through the FPGA's flash state machine registers. Every transaction follows
    /// one order: reset the interface, load the parameter registers, set the control bits, and
    /// write the command register last, because that write starts the state machine.
    /// </summary>
    public class AlgoFpgaApi : IAlgoApi
    {
        // constants for find where bits are in the hardware IP
        private const int _smStallCounterBits = 16;
        /// <summary>
        /// The control latency field is bits 8..15 of the control register. The same shift also
        /// places the bus width nibble at bits 8..11 in the width and address mode registers.
        /// </summary>
        private const int _smClockLatencyBits = 8;

        //Reset bit
        private const int _smVerifyResetBit = 7;
        //Enable bit
        private const int _smVerifyEnableBit = 6;

        //4-bits
        private const int _smTransactionTypeCtrlBits = 4;

        //Bit 24 for 4k freeze
        private const int _smReadProvide4kBuffer = 24;

        /// <summary>
        /// Control register layout: bit 0 is the direction (1 = write), bit 1 sends the write
        /// enable command, bit 2 is reset, bit 3 is the chip select choice, bits 4..5 are the
        /// transaction type, bit 6 enables verify and bit 7 resets verify.
        /// </summary>
        private const int _smCs1Cs2SelectBit = 3;
        private const int _smResetBit = 2;
        private const int _smWrtEnableCmdBit = 1;
        private const int _smRdWrtBit = 0;

        //BitCnts
        private const int _BitCntOfOne = 1;
        private const int _BitCntOfTwo = 2;
        private const int _BitCntOfFour = 4;
        private const int _BitCntOfSix = 6;
        private const int _BitCntOfEight = 8;

        private const uint BitSet = 0x1;
        private const uint BitReset = 0x0;

        // constants for state machine mode register
        private const uint StdPageOpMode = 0x0; // binary 000 003 - indicates that the state machine just acts on (assert CS(x), write/read 256 bytes, assert CS(x))
        /// <summary>
        /// These transaction type values go into bits 4..5 through _smTransactionTypeCtrlBits with
        /// a 2 bit width.
        /// </summary>
        private const uint ManualWrtMode = 0x1; // 001 - indicates that CS will remain asserted and we can manually control the write of the data, last transaction ends with CS deassert
        private const uint ManualRdMode = 0x2; // 010 - indicates that CS will remain asserted and we can manually control the read of the data, last transaction ends with CS deassert
        private const uint ErasePageMode = 0x3; // 011 - no transaction at all

        // constants for the Mode bits - not used with AT style devices
        private const uint ManualWriteMode = 0x11; // manual write mode, CS stays asserted
        /// <summary>
        /// These values are written from bit 0 across 6 bits. 0x11 sets bit 0 (write) and puts 1
        /// (ManualWrtMode) in bits 4..5. 0x20 leaves bit 0 clear (read) and puts 2 (ManualRdMode)
        /// in bits 4..5.
        /// </summary>
        private const uint ManualReadMode = 0x20; // manual read - CS stays asserted

        // constants for 1, 2, 3, 4, and 5 bit signals
        private const uint BitsSet0x1 = 0x1;
        private const uint BitsSet0x2 = 0x2;
        private const uint BitsSet0x3 = 0x3;
        private const uint BitsSet0x4 = 0x4;
        private const uint BitsSet0x5 = 0x5;


        private readonly IRegister _cmd_reg;
        private readonly IRegister _address_in_reg;
        private readonly IRegister _addrAndMode_WidthAndCntReg;
        private readonly IRegister _mode_reg;

        private readonly IRegister _clk_divisor;
        private readonly IRegister _control_reg;
        private readonly IRegister _dummyCntDataWidth;
        private readonly IRegister _spi_page_count;
        private readonly IRegister _spi_page_size;
        private readonly IRegister _status_cmd;
        private readonly IRegister _wren_cmd_reg;

        private readonly IDutData _dutData;
        private readonly IHardwareControl _control;
        private readonly IDut _dut;

        private readonly IRegister _openReg;
        private readonly IRegister _verifyExpectedReg;
        private readonly IRegister _verifyActualReg;
        private readonly IRegister _verify_address;
        private readonly IRegister _verifyStatusReg;
        private readonly IRegister _manual_direction_reg;
        private readonly IRegister _manual_data_reg;
        // New Registers for non-spi platform
        private readonly IRegister _status_expected;
        private readonly IRegister _status_finished_mask;
        private readonly IRegister _status_error_mask;

        private readonly IRegister _spi_read_bytes;
        private readonly IRegister _timeout;
        private readonly IRegister _data_read;
        // New Registers for non-spi platform

        //interface property
        public DataBusWidth DataWidth { get; set; }
        public DataXferMode DataMode { get; set; }
        public int DmaTimeoutMs { get; set; }

        private ClockFrequency _clock;
        private readonly Stopwatch _timer;
        // This is the addr that is currently being read
        private long _currentDevAddress;

        private int _threadSleepcnt;

        /// <summary>
        /// Registers are bound by index 0..23 before anything else, because the ClockSpeed setter
        /// and ResetCommandInterface below write to them.
        /// </summary>
        public AlgoFpgaApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            _cmd_reg = dutHardware.GetRegister(0);
            _address_in_reg = dutHardware.GetRegister(1);
            _addrAndMode_WidthAndCntReg = dutHardware.GetRegister(2);
            _mode_reg = dutHardware.GetRegister(3);

            _clk_divisor = dutHardware.GetRegister(4);
            _control_reg = dutHardware.GetRegister(5);
            _dummyCntDataWidth = dutHardware.GetRegister(6);
            _spi_page_count = dutHardware.GetRegister(7);
            _spi_page_size = dutHardware.GetRegister(8);
            _status_cmd = dutHardware.GetRegister(9);

            _wren_cmd_reg = dutHardware.GetRegister(10);

            _openReg = dutHardware.GetRegister(11);
            _verifyExpectedReg = dutHardware.GetRegister(12);
            _verifyActualReg = dutHardware.GetRegister(13);
            _verify_address= dutHardware.GetRegister(14);
            _verifyStatusReg = dutHardware.GetRegister(15);

            // Manual setting
            _manual_direction_reg = dutHardware.GetRegister(16);
            _manual_data_reg = dutHardware.GetRegister(17);

            // Parallel Mode new registers
            _status_expected = dutHardware.GetRegister(18);
            _status_finished_mask = dutHardware.GetRegister(19);
            _status_error_mask = dutHardware.GetRegister(20);

            _spi_read_bytes = dutHardware.GetRegister(21);
            _timeout = dutHardware.GetRegister(22);
            _data_read = dutHardware.GetRegister(23);

            _dutData = data;
            _dut = dut;
            _control = control;
            DataWidth = DataBusWidth.Bit1;
            DataMode = DataXferMode.Sdr;
            // Setting the clock also programs the latency and stall fields of the control
            // register. The reset that follows clears only bits 0..7 and bit 24, so those fields
            // survive.
            ClockSpeed = ClockFrequency.Mhz6;
            DmaTimeoutMs = 1000; // 1 second

            _threadSleepcnt = 1;
            _timer = new Stopwatch();
            
            ResetCommandInterface();
        }

        /// <summary>
        /// Send a single SPI command with address, and wait for the state machine to go back to idle.
        /// </summary>
        /// <param name="statusValue"></param>
        /// <param name="command"></param>
        /// <param name="address"></param>
        /// <param name="addressByteCount"></param>
        /// <param name="delay"></param>
        /// <returns>True for timeout error, False if success.</returns>
        public bool SendCommand(out uint statusValue, byte command, uint address, uint addressByteCount,
            int delay = 0)
        {
            // Setup parameters for this particular transaction
            _spi_page_count.Write(0);
            _spi_page_size.Write(0);
            _spi_read_bytes.Write(0);

            // Clear the direction, write enable, chip select and transaction type bits
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfSix);

            // Set the address that the command will use
            _address_in_reg.Write(address);

            // Set the address length, and mode.  Standard mode with a single bit address bus
            var addressMode = 0x01000100u | addressByteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            // Set the dummy count (this is automatically applied).  No dummy cycles for these commands
            // Data width: (Single = 0x01, Dual = 0x02, Quad = 0x04, Octal = 0x08)
            _dummyCntDataWidth.Write(0x101);

            // Send the command
            _cmd_reg.Write(command);

            // Wait without delay until state machine goes back to idle
            if (WaitForSmNotBusyStatus(10, out statusValue))
            {
                Console.WriteLine($"  SendCommand() ERROR  0x{statusValue:X}");
                return true;
            }

            // The delay is applied only after the state machine is idle. It covers the flash's own
            // internal busy time, which the FPGA does not track.
            if (delay != 0)
            {
                // Give the chip time to complete the command
                Thread.Sleep(delay);
            }

            return false;
        }

        /// <summary>
        /// This method waits for the SPI state machine to not be in "busy" status and returns true if time exceeds the specified amount.
        /// </summary>
        public bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue)
        {
            // Returns true only on timeout. An idle state or a set error bit both return false, so
            // callers must check statusValue for errors.
            _timer.Restart();

            // Use busy and error bits for loop, plus timeout
            do
            {
                statusValue = _verifyStatusReg.Read();

                // The low 3 bits are the busy state, and bits 3..4 (0x18) are the timeout and
                // device error flags. The loop ends when the state is idle or either flag is set.
                if (((statusValue & 0x7) == 0) || ((statusValue & 0x18) != 0))
                {
                    break;
                }

                if (_timer.ElapsedMilliseconds > initTimeoutMs)
                {
                    _timer.Stop();
                    return true;
                }

                // Limits of 10 ms or less spin without sleeping, because the transfers they guard
                // finish in well under a millisecond. Longer waits sleep _threadSleepcnt ms per
                // poll.
                if (initTimeoutMs > 10)
                {
                    // only sleep if it is going to be a long load command, takes 200us at 6.25 MHz to
                    //  prgramm 128 bytes - so we should not sleep for data transfers
                    Thread.Sleep(_threadSleepcnt);
                }
            } while (true);

            _timer.Stop();

            return false;
        }

        /// <summary>
        /// Erase the entire device.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength,
            uint address)
        {
            var response = new spiApiResponse {Fail = false};

            // The hardware is expecting standard long word (4 bytes) boundaries
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = "AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return response;
            }

            ResetCommandInterface();

            // Setup parameters for this particular transaction
            // status
            _status_cmd.Write(command.StatusCheckCmd);
            // write enable
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            // status expected
            _status_expected.Write(command.StatusCheckExp);
            // finished mask
            _status_finished_mask.Write(command.StatusCheckMask);
            // error mask
            _status_error_mask.Write(command.StatusCheckError);

            
            // Dummy count
            // Data width
            var dummyCntDataWidth = ((0xF << _smStallCounterBits) & (command.Dummy << _smStallCounterBits)); //Dummy Count
            dummyCntDataWidth |= ((0xF << _smClockLatencyBits) & (command.CmdBusWidth << _smClockLatencyBits)); //Data width
            dummyCntDataWidth |= (0xF & command.DataBusWidth); // Data bus width
            _dummyCntDataWidth.Write(dummyCntDataWidth);

            // Address len
            var addressMode = 0x01000000u; // Standard mode
            // Address bus width in bits 8..11 and address byte count in the low bits, both on top
            // of standard mode bit 24. For example, width 1 with 4 bytes gives 0x01000104.
            addressMode |= (0xF << _smClockLatencyBits) &
                           (command.AddrBusWidth << _smClockLatencyBits);
            addressMode |= command.AddressByteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            _address_in_reg.Write(address);
            _spi_page_count.Write(numberOfPages);
            _spi_page_size.Write(pageLength);

            _spi_read_bytes.Write(0);

            //Set verify enable bit to 0
            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);

            // Select the write direction
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);

            // Before this erase command can be sent we need to the verify logic to output the write enable
            //  cmd _wren_cmd_reg to the flash each time we have to erase a 64K sector, used new reg   
            // Set WriteEnableBit
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);

            // Control Reg - erase page mode
            _control_reg.WriteBitMask(ErasePageMode, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            // Write the command to the device
            _cmd_reg.Write(command.Instruction);

            return response;
        }

        /// <summary>
        /// Write a value to a register
        /// </summary>
        /// <param name="value"></param>
        /// <param name="byteCount"></param>
        /// <param name="command"></param>
        public spiApiResponse WriteRegister(SQspiCommandParameters command, uint value, uint byteCount)
        {
            ResetCommandInterface();

            // Setup parameters for this particular transaction
            // status
            _status_cmd.Write(command.StatusCheckCmd);
            // write enable
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            // status expected
            _status_expected.Write(command.StatusCheckExp);
            // finished mask
            _status_finished_mask.Write(command.StatusCheckMask);
            // error mask
            _status_error_mask.Write(command.StatusCheckError);
            
            // Dummy count
            // Data width
            _dummyCntDataWidth.Write(0x101); // Single bit command and data bus width

            //// Address len
            var addressMode = 0x01000100u | byteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            // The value travels in the address phase: it is shifted out as a byteCount-byte
            // address after the instruction.
            _address_in_reg.Write(value);

            _spi_page_count.Write(1);
            _spi_page_size.Write(0);

            _spi_read_bytes.Write(0);

            //Set verify enable bit
            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);

            // Select the write direction
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);

            // Before this erase command can be sent we need to the verify logic to output the write enable
            //  cmd _wren_cmd_reg to the flash each time we have to erase a 64K sector, used new reg   
            // Set WriteEnableBit
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);

            // Control Reg - standard page mode
            _control_reg.WriteBitMask(StdPageOpMode, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            // Write the command to the device
            _cmd_reg.Write(command.Instruction);

            return EndVerifyData(20000);
        }

        /// <summary>
        /// Begin writing data to a device.  This method sets up the write of the data slice, but
        /// EndVerifyData must be called to finish the verify on the data. 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="sliceoffset"></param>
        /// <returns></returns>
        public spiApiResponse BeginWriteData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceoffset)
        {
            var response = new spiApiResponse { Fail = false };

            // The EndVerify method will read the device status warning us if there is a problem between a write and the cs going high
            _currentDevAddress = pageLength * sliceoffset;
            var deviceAddress = (uint) (pageLength * sliceoffset);
            // For example, 2 pages of 256 bytes gives 512 bytes to transfer.
            var bytesToWrite = (uint) (pageLength * numberOfPages);

            // The hardware is expecting standard long word (4 bytes) boundaries
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = "AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return response;
            }

            ResetCommandInterface();

            // Setup parameters for this particular transaction
            // status
            _status_cmd.Write(command.StatusCheckCmd);
            // write enable
            _wren_cmd_reg.Write(command.WriteEnableCmd);
            // status expected
            _status_expected.Write(command.StatusCheckExp);
            // finished mask
            _status_finished_mask.Write(command.StatusCheckMask);
            // error mask
            _status_error_mask.Write(command.StatusCheckError);

            // Dummy count
            // Data width
            var dummyCntDataWidth = ((0xF << _smStallCounterBits)  & (command.Dummy << _smStallCounterBits)); //Dummy Count
            dummyCntDataWidth |= ((0xF << _smClockLatencyBits) & (command.CmdBusWidth << _smClockLatencyBits)); //Data width
            dummyCntDataWidth |= (0xF & command.DataBusWidth); // Data bus width
            _dummyCntDataWidth.Write(dummyCntDataWidth);

            // Address len
            var addressMode = 0x01000000u; // Standard mode
            addressMode |= (0xF << _smClockLatencyBits) &
                           (command.AddrBusWidth << _smClockLatencyBits);
            addressMode |= command.AddressByteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            // Setup the memory address, byte count, and page byte count
            _address_in_reg.Write(deviceAddress);

            _spi_page_count.Write((uint)numberOfPages);
            _spi_page_size.Write((uint)pageLength);
            _spi_read_bytes.Write(bytesToWrite);

            //Set verify enable bit to 0
            _control_reg.WriteBitMask(BitReset, _smVerifyEnableBit, _BitCntOfOne);

            // Select the write direction
            _control_reg.WriteBitMask(BitSet, _smRdWrtBit, _BitCntOfOne);

            // Before this erase command can be sent we need to the verify logic to output the write enable
            //  cmd _wren_cmd_reg to the flash each time we have to erase a 64K sector, used new reg   
            // Set WriteEnableBit
            _control_reg.WriteBitMask(BitSet, _smWrtEnableCmdBit, _BitCntOfOne);

            // Control Reg - standard page mode
            _control_reg.WriteBitMask(StdPageOpMode, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            // Write the command to the device
            _cmd_reg.Write(command.Instruction);

            return response;
        }

        /// <summary>
        /// Method to read back the data slice written to the device.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <param name="sliceSizeByte"></param>
        /// <param name="sliceoffset"></param>
        /// <returns>A message indicating if there is an error.</returns>
        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset)
        {
            var response = new spiApiResponse { Fail = false };

            _currentDevAddress = sliceSizeByte * sliceoffset;
            var deviceAddress = (uint) (sliceSizeByte * sliceoffset);

            // The hardware is expecting standard long word (4 bytes) boundaries
            if ((pageLength % 4) != 0)
            {
                response.Fail = true;
                response.ResponseString = "AlgoFpgaApi only supports page lengths of modulo of 4 bytes";
                return response;
            }

            ResetCommandInterface();
            // Dummy count
            // Data width
            var dummyCntDataWidth = ((0xF << _smStallCounterBits) & (command.Dummy << _smStallCounterBits)); //Dummy Count
            dummyCntDataWidth |= ((0xF << _smClockLatencyBits) & (command.CmdBusWidth << _smClockLatencyBits)); //Data width
            dummyCntDataWidth |= (0xF & command.DataBusWidth); // Data bus width
            _dummyCntDataWidth.Write(dummyCntDataWidth);

            // Address len
            var addressMode = 0x01000000u; // Standard mode
            addressMode |= (0xF << _smClockLatencyBits) &
                           (command.AddrBusWidth << _smClockLatencyBits);
            addressMode |= command.AddressByteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            // Set up the device address
            _address_in_reg.Write(deviceAddress);

            // Page setup
            _spi_page_count.Write((uint)numberOfPages);
            _spi_page_size.Write((uint)pageLength);

            // Select the read direction
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfOne);

            // Set the VerifyEnableBit
            _control_reg.WriteBitMask(BitSet, _smVerifyEnableBit, _BitCntOfOne);

            // Control Reg - standard page mode
            _control_reg.WriteBitMask(StdPageOpMode, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            // Write the command to the device
            _cmd_reg.Write(command.Instruction);
            return response;
        }

        /// <summary>
        /// End the Write/Verify operation.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public spiApiResponse EndVerifyData(uint timeout)
        {
            var response = new spiApiResponse{Fail = false};

            var waitStatus = WaitForSmNotBusyStatus(timeout, out var smStatus);
            response.ResponseValue = smStatus;

            if (waitStatus)
            {
                response.Fail = true;
                response.ResponseString = "Time out ERROR (8s) - reduce the MAX sub-range size in the region definition";
            }
            else if ((smStatus & 0x80000000) == 0x80000000)
            {
                var expected = _verifyExpectedReg.Read();
                var actual = _verifyActualReg.Read();

                response.Fail = true;

                // The verify address register counts 32 bit words. For example, a base of 0x1000
                // and word 5 give an error address of 0x1014.
                var errAddress = _currentDevAddress + _verify_address.Read() * 4;
                // The format lists the high address first: the range shown is errAddress + 3 down
                // to errAddress, covering the 4 bytes of one word.
                response.ResponseString = string.Format("ERROR at Byte address range: 0x{0:X} to 0x{1:X}, Expected: 0x{2:X8}, Actual: 0x{3:X8} ", errAddress + 3, errAddress, expected, actual);
            }
            else if ((smStatus & 0x10) == 0x10)
            {
                var error = _data_read.Read();
                response.Fail = true;
                response.ResponseString = string.Format("State machine detected Device ERROR Bit is set - last Data from Chip {0:X} ", error);
            }
            else if ((smStatus & 0x08) == 0x08)
            {
                var error = _data_read.Read();
                response.Fail = true;
                response.ResponseString = string.Format("State machine Timeout ERROR - last Data from Chip {0:X} ", error);
            }
            return response;
        }

        /// <summary>
        /// Read data into the specified data buffer from the devices.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="memorySliceOffSet"></param>
        /// <param name="numberOfSlices"></param>
        /// <param name="pageSize"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <returns>A message indicating if there is an error.</returns>
        public spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint pageSize,
                                       byte[] data, uint timeout)
        {
            var response = new spiApiResponse { Fail = false };

            if ((pageSize % 4) != 0)
            {
                // The hardware expects page sizes that are a multiple of 4
                response.Fail = true;
                response.ResponseString = "Error in expected modulo of page size";
                return response;
            }

            // Each slice is handled as one page.
            var pageCount = numberOfSlices;

            ResetCommandInterface();

            // Dummy count
            // Data width
            var dummyCntDataWidth = ((0xF << _smStallCounterBits) & (command.Dummy << _smStallCounterBits)); //Dummy Count
            dummyCntDataWidth |= ((0xF << _smClockLatencyBits) & (command.CmdBusWidth << _smClockLatencyBits)); //Data width
            dummyCntDataWidth |= (0xF & command.DataBusWidth); // Data bus width
            _dummyCntDataWidth.Write(dummyCntDataWidth);

            // Address len
            var addressMode = 0x01000000u; // Standard mode
            addressMode |= (0xF << _smClockLatencyBits) & (command.AddrBusWidth << _smClockLatencyBits);
            addressMode |= command.AddressByteCount;
            _addrAndMode_WidthAndCntReg.Write(addressMode);

            _timeout.Write(8000000); // 0x7A1200;

            // Setup the memory address, byte count, and page byte count
            _address_in_reg.Write(memorySliceOffSet * pageSize);
            _spi_page_size.Write(pageSize);
            _spi_page_count.Write(pageCount);

            // Select the read direction and clear the write enable bit
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfTwo);

            // Control Reg - standard page mode
            _control_reg.WriteBitMask(StdPageOpMode, _smTransactionTypeCtrlBits, _BitCntOfTwo);

            // set the read cycle to expect a 32 bit page
            _control_reg.WriteBitMask(BitSet, _smReadProvide4kBuffer, _BitCntOfOne);

            Thread.Sleep(_threadSleepcnt);

            // Write the command to the device
            _cmd_reg.Write(command.Instruction);

            // Runs after the command is issued, so the state machine is already producing data for
            // this transfer.
            _dutData.ReadFromDut(_dut.Id, data);

            return response;
        }

        /// <summary>
        /// Set the data to send into the buffer.
        /// </summary>
        /// <param name="dataLength"></param>
        /// <param name="data"></param>
        public void SetTargetData(long dataLength, byte[] data)
        {
            // Debug.Assert runs only in debug builds. Release builds pass dataLength through
            // without checking it.
            Debug.Assert(dataLength == data.Length);
            _dutData.WriteToDuts(new[] { _dut.Id }, data, (int)dataLength);
        }

        /// <summary>
        /// Read the specified data from the device a byte at a time.  Helpful for
        /// the ID field.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        public apiResponseDetails ReadSpecialData(byte command, uint dataLength, uint timeout, int delay = 0)
        {
            // Setup the error code and the byte array
            var toReturn = new apiResponseDetails {Status = spiApiResponseStatus.Success};
            toReturn.ResponseData = new byte[dataLength];
            
            // Wait for the delay
            if (delay != 0)
            {
                Thread.Sleep(delay);
            }

            _spi_page_count.Write(1);
            _spi_page_size.Write(1);
            _address_in_reg.Write(0x0);
            // Standard mode, single bit address bus
            _addrAndMode_WidthAndCntReg.Write(0x01000100);
            // Single bit command and data bus width
            _dummyCntDataWidth.Write(0x101);

            // Chip Select 1 (CS_L) asserted
            //  assert during high speed transaction
            ChipSelectPin(false, 1);

            // Write however it expects 8 bits from the Controller
            _control_reg.WriteBitMask(ManualWriteMode, _smRdWrtBit, _BitCntOfSix);

            _cmd_reg.Write(command);

            if (WaitForSmNotBusyStatus(timeout, out var status))
                toReturn.Status = spiApiResponseStatus.Timeout;

            // Now Read the ID back 4bytes at a time
            _control_reg.WriteBitMask(ManualReadMode, _smRdWrtBit, _BitCntOfSix);

            // Every read is 4 bytes wide. The copy takes only what is left, so a dataLength of 6
            // copies 4 bytes and then 2.
            for (uint i = 0; i < dataLength; i += 4)
            {
                _spi_page_size.Write(4);
                _cmd_reg.Write(command);

                if (WaitForSmNotBusyStatus(timeout, out status))
                    toReturn.Status = spiApiResponseStatus.Timeout;

                var idRegValue = _data_read.Read();

                // manually convert to the hardware's byte order
                var outReg = ToArray(ReverseEndian(idRegValue));

                Array.Copy(outReg, 0, toReturn.ResponseData, i, ((dataLength - i) > 4) ? 4 : dataLength - i);
            }

            // End the transaction
            ChipSelectPin(true, 1);
            // Clears manual mode after the chip select pin is released, so the next transaction
            // starts from the normal state.
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfSix);
            return toReturn;
        }

        /// <summary>
        /// ReadSpecialMemory implementation
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataLength"></param>
        /// <param name="timeout"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        public apiResponseDetails ReadSpecialMemory(byte[] command, uint dataLength, uint timeout, int delay = 0)
        {
            // Setup the error code and the byte array
            var toReturn = new apiResponseDetails { Status = spiApiResponseStatus.Success };
            toReturn.ResponseData = new byte[dataLength];

            // Wait for the delay
            if (delay != 0)
            {
                Thread.Sleep(delay);
            }

            _spi_page_count.Write(1);
            _spi_page_size.Write(1);
            _address_in_reg.Write(0x0);
            // Standard mode, single bit address bus
            _addrAndMode_WidthAndCntReg.Write(0x01000100);
            // Single bit command and data bus width
            _dummyCntDataWidth.Write(0x101);

            // Chip Select 1 (CS_L) asserted
            //  assert during high speed transaction
            ChipSelectPin(false, 1);

            // Write however it expects 8 bits
            _control_reg.WriteBitMask(ManualWriteMode, _smRdWrtBit, _BitCntOfSix);

            // Each byte is written separately, and the code waits for idle before the next byte. A
            // wait that times out sets the Timeout status, and the sequence goes on.
            foreach (var c in command)
            {
                _cmd_reg.Write(c);
                if (WaitForSmNotBusyStatus(timeout, out var status))
                    toReturn.Status = spiApiResponseStatus.Timeout;
            }

            // Now Read the ID back 4bytes at a time
            _control_reg.WriteBitMask(ManualReadMode, _smRdWrtBit, _BitCntOfSix);

            for (uint i = 0; i < dataLength; i += 4)
            {
                _spi_page_size.Write(4);
                // 0xFF is sent only so that the clock runs while the 4 bytes are read in.
                _cmd_reg.Write(0xFF);
                if (WaitForSmNotBusyStatus(timeout, out var status))
                    toReturn.Status = spiApiResponseStatus.Timeout;

                // swap endian to align with the memory extraction code
                var outReg = ToArray(ReverseEndian(_data_read.Read()));

                Array.Copy(outReg, 0, toReturn.ResponseData, i, ((dataLength - i) > 4) ? 4 : dataLength - i);
            }

            // End the transaction
            ChipSelectPin(true, 1);
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfSix);
            return toReturn;
        }

        /// <summary>
        /// This method allows to pass specific write commands as well as data (optional) to the device.
        /// </summary>
        /// <param name="command">The array of commands to be sent.</param>
        /// <param name="data">Data to be written. Can be null.</param>
        /// <param name="timeout">Timeout in ms.</param>
        /// <param name="delay">App delay in ms.</param>
        public spiApiResponse WriteSpecialMemory(byte[] command, byte[] data, uint timeout, int delay = 0)
        {
            var response = new spiApiResponse {Fail = false};
            _spi_page_count.Write(1);
            _spi_page_size.Write(1);
            _address_in_reg.Write(0x0);
            // Standard mode, single bit address bus
            _addrAndMode_WidthAndCntReg.Write(0x01000100);
            // Single bit command and data bus width
            _dummyCntDataWidth.Write(0x101);

            // Chip Select 1 (CS_L) asserted
            //  assert during high speed transaction
            ChipSelectPin(false, 1);

            // Write however it expects 8 bits
            _control_reg.WriteBitMask(ManualWriteMode, _smRdWrtBit, _BitCntOfSix);

            
            foreach (var c in command)
            {
                _cmd_reg.Write(c);
                WaitForSmNotBusyStatus(timeout, out _);
            }

            if (data != null && data.Length > 0)
            {
                foreach (var d in data)
                {
                    _cmd_reg.Write(d);
                    WaitForSmNotBusyStatus(timeout, out _);
                }
            }

            // End the transaction
            ChipSelectPin(true, 1);
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfSix);

            // The delay comes after chip select is released, which gives the chip time for the
            // internal operation the sequence started.
            if (delay != 0)
            {
                Thread.Sleep(delay);
            }

            return response;
        }
        
        /// <summary>
        /// SetPin implementation
        /// </summary>
        /// <param name="pinName"></param>
        /// <param name="pinValue"></param>
        public void SetPin(string pinName, bool pinValue)
        {
            // An unknown pin name only logs to the console. Nothing is thrown.
            var pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                pin.SetPin(_dut, _control, pinValue);
            }
            else
            {
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
            }
        }
        /// <summary>
        /// ChipSelect pin implementation
        /// </summary>
        /// <param name="value"></param>
        /// <param name="csPinCnt"></param>
        public void ChipSelectPin(bool value, int csPinCnt)
        {
            var pin = _control.PinResources.Find(x => x.PinName == "EX1");
            if (csPinCnt == 2)
            {
                pin = _control.PinResources.Find(x => x.PinName == "EX2");
            }

            // Find returns null if the pin is not in PinResources, so this call would throw in
            // that case.
            pin.SetPin(_dut, _control, value);
        }

        /// <summary>
        /// Reset Pin Implementation
        /// </summary>
        /// <param name="value"></param>
        public void ResetPin(bool value)
        {
            // Sets the _RESET pin 
            var pin = _control.PinResources.Find(x => x.PinName == "EX5");
            pin.SetPin(_dut, _control, value);
         }

        /// <summary>
        /// scope signal implementation to EX8 pin setting
        /// </summary>
        /// <param name="value"></param>
        public void ScopeSignalPin(bool value)
        {
            var pin = _control.PinResources.Find(x => x.PinName == "EX8");
            pin.SetPin(_dut, _control, value);
        }

        /// <summary>
        /// Reset the AD command interface.
        /// </summary>
        public void ResetCommandInterface()
        {
            // reset the lower control bits, remove freeze ctrl
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfEight);
            _control_reg.WriteBitMask(BitReset, _smReadProvide4kBuffer, _BitCntOfOne);
            Thread.Sleep(_threadSleepcnt);

            // Assert reset bit
            _control_reg.WriteBitMask(BitSet, _smResetBit, _BitCntOfOne);

            // Set the verify reset bit
            _control_reg.WriteBitMask(BitSet, _smVerifyResetBit, _BitCntOfOne);

            Thread.Sleep(3);

            // reset the lower control bits
            _control_reg.WriteBitMask(BitReset, _smRdWrtBit, _BitCntOfEight);

            Thread.Sleep(_threadSleepcnt);

            // Load the default state machine register values
            InitializeSmInterface();

        }

        /// <summary>
        /// Frequency Setting
        /// </summary>
        public ClockFrequency ClockSpeed
        {
            get => _clock;
            // Each case writes the divisor and a settle time in milliseconds. _threadSleepcnt is
            // then reused as the sleep in ResetCommandInterface, in the wait loop and in ReadData.
            // Off is handled as the 48 kHz setting.
            set
            {
                // Write the clock divisor and the settle time in ms for the selected frequency
                switch (value)
                {
                    case ClockFrequency.Off:
                    case ClockFrequency.Khz48:
                        _clk_divisor.Write(1041);
                        _threadSleepcnt = 10;
                        break;
                    case ClockFrequency.Mhz1:
                        _clk_divisor.Write(49); // 1MHz
                        _threadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz2:
                        _clk_divisor.Write(24); 
                        _threadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz4:
                        _clk_divisor.Write(12);
                        _threadSleepcnt = 5;

                        break;
                    case ClockFrequency.Mhz6:
                        _clk_divisor.Write(10);
                        _threadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz8:
                        _clk_divisor.Write(6);
                        _threadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz12:
                        _clk_divisor.Write(3);
                        _threadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz25:
                        _clk_divisor.Write(1);
                        _threadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz50:
                        // A divisor of 0 is the fastest rate. Larger divisors give slower clocks.
                        _clk_divisor.Write(0);
                        _threadSleepcnt = 1;
                        break;
                    default:
                        // Throws before _clock or the latency changes, so the previous setting
                        // stays in place.
                        throw new ArgumentException("Unsupported Clock Speed");
                }

                // Must run after the divisor write, because the latency depends on the new
                // frequency.
                SetupCtrlLatencyValue(value);

                Thread.Sleep(_threadSleepcnt);

                _clock = value;
            }
        }

        /// <summary>
        /// Turn DUT Power On
        /// </summary>
        /// <param name="vccVoltage"></param>
        public void VccPowerUp(float vccVoltage)
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        /// <summary>
        /// Turn IO (EX Pins) On
        /// </summary>
        /// <param name="vioVoltage"></param>
        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        /// <summary>
        /// Turn DUT Power Off
        /// </summary>
        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        /// <summary>
        /// Turn IO (EX Pins) Off
        /// </summary>
        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        /// <summary>
        /// Create a formatted string from the specified byte buffer.
        /// </summary>
        /// <param name="startText"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public string CreateStringFromBuffer(string startText, byte[] buffer)
        {
            var sb = new StringBuilder();
            sb.Append(startText);

            // A null buffer returns only startText.
            if (buffer != null)
            {
                foreach (var b in buffer)
                    sb.Append($"{b:X2} ");
            }

            return sb.ToString();
        }

        #region setup_task
        private void SetupCtrlLatencyValue(ClockFrequency clkFreq)
        {
            // Setup for Control Latency value [15:8]
            // the higher SPI clock frequencies need extra latency counts

            var latency = 0u;

            // Only 50 MHz (2) and 25 MHz (1) get extra latency counts. All slower clocks use 0.
            if (clkFreq == ClockFrequency.Mhz50)
                latency = 2u;
            else if (clkFreq == ClockFrequency.Mhz25)
                latency = 1u;

            _control_reg.WriteBitMask(latency, _smClockLatencyBits, _BitCntOfEight);

            // Setup for StallCounter value [23:16]
            _control_reg.WriteBitMask(4, _smStallCounterBits, _BitCntOfEight);

            Thread.Sleep(_threadSleepcnt);
        }

        /// <summary>
        /// Resets the defaults to 0x05 for the status read command and 0x06 for write enable, and
        /// also resets the status masks and timeout. Transactions that use other values must
        /// rewrite these registers after ResetCommandInterface.
        /// </summary>
        private void InitializeSmInterface()
        {
            // Setup initial values to startup, these will be overwritten by the following commands.
            // _address_in_reg = 0
            // _addrAndMode_WidthAndCntReg = standard mode, single bit address bus
            // _mode_reg = 0
            // _dummyCntDataWidth = single bit command and data bus width
            // _status_cmd = 05 (read status register)
            // _wren_cmd_reg = 06 (write enable)
            _address_in_reg.Write(0);
            _addrAndMode_WidthAndCntReg.Write(0x01000100);
            _mode_reg.Write(0);
            _dummyCntDataWidth.Write(0x101);
            _status_cmd.Write(0x05);
            _wren_cmd_reg.Write(0x06);

            // Parameters new method write enable
            // Status Exp
            _status_expected.Write(0);
            // Status Check
            _status_finished_mask.Write(0xFFFFFFFE);
            // Status Mask
            _status_error_mask.Write(0xFFFFFF9F);
            // Timeout
            _timeout.Write(8000000);

            Thread.Sleep(_threadSleepcnt);
        }
        #endregion

        /// <summary>
        /// A count of 0 only drives EX8 high. Otherwise it gives cnt low pulses, each followed by a
        /// return to high.
        /// </summary>
        private void applyScopeSignal(int cnt)
        {
            if (cnt == 0)
            {
                ScopeSignalPin(true);
            }
            else
            {
                for (var i = 0; i < cnt; i++)
                {
                    ScopeSignalPin(false);
                    DelayUs(9472);
                    ScopeSignalPin(true);
                }
            }
        }

        #region bit_twiddling

        public uint ReverseEndian(uint val)
        {
            // Swaps the four bytes. For example, 0x11223344 becomes 0x44332211.
            return ((val & 0xFF) << 24) |
                   ((val & 0xFF00) << 8) |
                   ((val & 0xFF0000) >> 8) |
                   ((val & 0xFF000000) >> 24);
        }

        public ushort ReverseWordEndian(ushort val)
        {
            // Swaps the two bytes. For example, 0x1234 becomes 0x3412.
            return (ushort) (((val & 0xFF) << 8) | ((val & 0xFF00) >> 8));
        }

        private static byte[] ToArray(uint val)
        {
            // Most significant byte first. For example, 0x11223344 gives {0x11, 0x22, 0x33, 0x44}.
            return new[]
            {
                (byte) ((val >> 24) & 0xFF),
                (byte) ((val >> 16) & 0xFF),
                (byte) ((val >> 8) & 0xFF),
                (byte) (val & 0xFF)
            };
        }
        #endregion

        /// <summary>
        /// Spends time by running val iterations of busy work. The computed value is never
        /// returned, so the duration depends on CPU speed rather than on real microseconds.
        /// </summary>
        private static void DelayUs(uint val)
        {
            uint regValue = ((val & 0xFF) << 24) |
                   ((val & 0xFF00) << 8) |
                   ((val & 0xFF0000) >> 8) |
                   ((val & 0xFF000000) >> 24);

            // Delay time
            for (int i = 0; i < val; i++)
            {
                if ((val & 0x1) == 0x1)
                {
                    regValue >>= 2;
                } else
                {
                    regValue++;
                }
            }
        }
        
        /// <summary>
        /// DEBUGONLY - Reads all of the FPGA registers, and prints out the values
        /// </summary>
        private void DumpFpgaRegister()
        {
            Console.WriteLine($" _cmd_reg - Value:{_cmd_reg.Read():X8} ");
            Console.WriteLine($" _address_in_reg - Value:{_address_in_reg.Read():X8} ");
            Console.WriteLine($" _addrAndMode_WidthAndCntReg - Value:{_addrAndMode_WidthAndCntReg.Read():X8} ");
            Console.WriteLine($" _mode_reg - Value:{_mode_reg.Read():X8} ");

            Console.WriteLine($" _clk_divisor - Value:{_clk_divisor.Read():X8} ");
            Console.WriteLine($" _control_reg - Value:{_control_reg.Read():X8} ");
            Console.WriteLine($" _dummyCntDataWidth - Value:{_dummyCntDataWidth.Read():X8} ");
            Console.WriteLine($" _spi_page_count - Value:{_spi_page_count.Read():X8} ");
            Console.WriteLine($" _status_cmd - Value:{_status_cmd.Read():X8} ");

            Console.WriteLine($" _wren_cmd_reg - Value:{_wren_cmd_reg.Read():X8} ");

            Console.WriteLine($" _openReg - Value:{_openReg.Read():X8} ");
            Console.WriteLine($" _verifyExpectedReg - Value:{_verifyExpectedReg.Read():X8} ");
            Console.WriteLine($" _verifyActualReg - Value:{_verifyActualReg.Read():X8} ");
            Console.WriteLine($" _verify_address - Value:{_verify_address.Read():X8} ");
            Console.WriteLine($" _verifyStatusReg - Value:{_verifyStatusReg.Read():X8} ");
            Console.WriteLine($" manual_direction_reg - Value:{_manual_direction_reg.Read():X8} ");
            Console.WriteLine($" manual_data_reg - Value:{_manual_data_reg.Read():X8} ");

            // New Registers
            Console.WriteLine($" _status_expected - Value:{_status_expected.Read():X8} ");
            Console.WriteLine($" _status_finished_mask - Value:{_status_finished_mask.Read():X8} ");
            Console.WriteLine($" _status_error_mask - Value:{_status_error_mask.Read():X8} ");

            Console.WriteLine($" _spi_read_bytes - Value:{_spi_read_bytes.Read():X8} ");
            Console.WriteLine($" _timeout - Value:{_timeout.Read():X8} ");
            Console.WriteLine($" _data_read - Value:{_data_read.Read():X8} ");
        }
    }
}
