/*
 * Tests run the FPGA API against a DutSite with a simulated serial flash in the socket, checking
 * results on the flash's memory and registers. Each test gets a fresh flash and API from the
 * constructor. Write, erase and verify calls start a transfer, and EndVerifyData is called before
 * the results are checked. Read calls return their data directly.
 */
using AlgoApi;
using DataIO.Viper.Fpga;
using Xunit;

namespace AlgoMcxMx25.Tests
{
    public class AlgoFpgaApiTests
    {
        /// <summary>
        /// Command parameter sets that several tests share.
        /// </summary>
        private static readonly SQspiCommandParameters PageProgram = new SQspiCommandParameters("Page Program", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);
        private static readonly SQspiCommandParameters FastRead = new SQspiCommandParameters("Fast Read", 0x0B, 1, 1, 1, 3, 0, 8);
        private static readonly SQspiCommandParameters BlockErase = new SQspiCommandParameters("Block Erase", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
        private static readonly SQspiCommandParameters WriteRegisters = new SQspiCommandParameters("Write Registers", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

        /// <summary>
        /// A 0x40000-byte flash that starts blank (0xFF), with the three JEDEC ID bytes that the ID
        /// read expects.
        /// </summary>
        private readonly SerialFlash _flash = new SerialFlash(new byte[] { 0xC2, 0x20, 0x15 }, 0x40000);
        private readonly DutSite _site;
        private readonly AlgoFpgaApiv04 _api;

        public AlgoFpgaApiTests()
        {
            _api = Rig.Api(_flash, out _site);
        }

        /// <summary>
        /// Reads a site register directly, bypassing the API, to check what the API wrote.
        /// </summary>
        private uint Register(int index)
        {
            return _site.GetRegister(index).Read();
        }

        [Fact]
        public void ClockSpeedWritesItsDivisorAndKeepsItOnAnUnsupportedValue()
        {
            _api.ClockSpeed = ClockFrequency.Mhz25;
            Assert.Equal(1u, Register(4));
            Assert.Equal(1u, Register(5) >> 8 & 0xFF);

            // An unsupported frequency throws, and neither the property nor register 4 changes.
            Assert.Throws<ArgumentException>(() => _api.ClockSpeed = (ClockFrequency)42);
            Assert.Equal(ClockFrequency.Mhz25, _api.ClockSpeed);
            Assert.Equal(1u, Register(4));
        }

        [Fact]
        public void PageLengthsMustBeWholeWords()
        {
            // Each call gives a page length of 6 bytes, which is not a whole number of 4-byte
            // words, so each fails before any transfer.
            Assert.True(_api.EraseDevice(BlockErase, 1, 6, 0).Fail);
            Assert.True(_api.BeginWriteData(PageProgram, 1, 6, 0).Fail);
            var response = _api.BeginVerifyData(FastRead, 1, 6, 6, 0);
            Assert.True(response.Fail);
            Assert.Contains("modulo of 4", response.ResponseString);
        }

        [Fact]
        public void EndianSwaps()
        {
            Assert.Equal(0x44332211u, _api.ReverseEndian(0x11223344));
            Assert.Equal((ushort)0x3412, _api.ReverseWordEndian(0x1234));
        }

        [Fact]
        public void CreateStringFromBufferListsTheBytes()
        {
            Assert.Equal("ID: C2 20 ", _api.CreateStringFromBuffer("ID: ", new byte[] { 0xC2, 0x20 }));
            Assert.Equal("ID: ", _api.CreateStringFromBuffer("ID: ", null));
        }

        [Fact]
        public void PowerCallsReachTheBoard()
        {
            _api.VccPowerUp(3.3f);
            _api.VioPowerUp(1.8f);
            Assert.Equal(3.3f, _site.Vcc);
            Assert.Equal(1.8f, _site.Vio);

            _api.VccPowerDown();
            _api.VioPowerDown();
            Assert.Equal(0f, _site.Vcc);
            Assert.Equal(0f, _site.Vio);
        }

        [Fact]
        public void SendCommandAndWriteRegisterReachTheFlash()
        {
            Assert.False(_api.SendCommand(out _, 0x06, 0, 0));
            Assert.True(_flash.WriteEnabled);

            var response = _api.WriteRegister(new SQspiCommandParameters("Write Status", 0x01, 1, 1, 1, 0, 0, 0, 5, 6), 0x3C, 1);
            Assert.False(response.Fail);
            Assert.Equal(0x3C, _flash.Status);
            Assert.False(_flash.WriteEnabled);
        }

        [Fact]
        public void EraseDeviceLeavesTheBlocksBlank()
        {
            // Zeroing the memory first makes the erased range visible: 0x10000 through 0x2FFFF
            // become 0xFF, while the bytes just before and after stay 0.
            Array.Clear(_flash.Memory);

            Assert.False(_api.EraseDevice(BlockErase, 2, 0x10000, 0x10000).Fail);
            Assert.False(_api.EndVerifyData(9000).Fail);

            Assert.All(_flash.Memory.Skip(0x10000).Take(0x20000), b => Assert.Equal(0xFF, b));
            Assert.Equal(0, _flash.Memory[0xFFFF]);
            Assert.Equal(0, _flash.Memory[0x30000]);
        }

        [Fact]
        public void WrittenPagesReadBack()
        {
            var data = Rig.Image(512);
            _api.SetTargetData(data.Length, data);
            // Two 256-byte pages starting at page 1 place the 512-byte image at flash offsets 256
            // through 767.
            Assert.False(_api.BeginWriteData(PageProgram, 2, 256, 1).Fail);
            Assert.False(_api.EndVerifyData(9000).Fail);
            Assert.Equal(data, _flash.Memory.Skip(256).Take(512));

            var read = new byte[512];
            Assert.False(_api.ReadData(FastRead, 1, 2, 256, read, 1000).Fail);
            Assert.Equal(data, read);

            // The flash does not answer command 0xEB, so only the bus width written to register 2,
            // bits 8..11, is checked.
            _api.ReadData(new SQspiCommandParameters("Quad I/O Read", 0xEB, 1, 4, 4, 3, 0, 24), 1, 1, 256, read, 1000);
            Assert.Equal(4u, Register(2) >> 8 & 0xF);
        }

        [Fact]
        public void VerifyReportsTheFirstDifference()
        {
            var data = Rig.Image(512);
            // The image sits at 0x200, so a verify of two 256-byte pages from page 2 covers it
            // exactly and first passes.
            data.CopyTo(_flash.Memory, 0x200);
            _api.SetTargetData(data.Length, data);
            Assert.False(_api.BeginVerifyData(FastRead, 2, 256, 256, 2).Fail);
            Assert.False(_api.EndVerifyData(9000).Fail);

            // Flipping image byte 0x109 (flash 0x309) spoils the word at 0x308..0x30B. The message
            // names that range high to low and gives both words as little-endian values.
            _flash.Memory[0x309] = (byte)~data[0x109];
            _api.BeginVerifyData(FastRead, 2, 256, 256, 2);
            var response = _api.EndVerifyData(9000);
            Assert.True(response.Fail);
            var expected = BitConverter.ToUInt32(data, 0x108);
            var actual = BitConverter.ToUInt32(_flash.Memory, 0x308);
            Assert.Contains($"0x30B to 0x308, Expected: 0x{expected:X8}, Actual: 0x{actual:X8}", response.ResponseString);
        }

        [Fact]
        public void SpecialTransfersFrameTheirCommands()
        {
            Assert.Equal(new byte[] { 0xC2, 0x20, 0x15 }, _api.ReadSpecialData(0x9F, 3, 100).ResponseData);

            _api.WriteSpecialMemory(new byte[] { 0x06 }, null, 100);
            // A write enable, then a page program at address 0x000100 of five bytes; the following
            // read starts one byte later, so it returns the last four.
            _api.WriteSpecialMemory(new byte[] { 0x02, 0x00, 0x01, 0x00 }, new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A }, 100);
            var read = _api.ReadSpecialMemory(new byte[] { 0x03, 0x00, 0x01, 0x01 }, 4, 100);
            Assert.Equal(new byte[] { 0x34, 0x56, 0x78, 0x9A }, read.ResponseData);
        }

        [Fact]
        public void ReadDataFifoReadsRegistersAndTheUniqueId()
        {
            // Status 0x0C and the bytes at SFDP offset 0x70 are the values the two reads must
            // return.
            _flash.Status = 0x0C;
            Rig.UniqueId.CopyTo(_flash.Sfdp, 0x70);

            Assert.False(_api.ReadDataFifo(new SQspiCommandParameters("Read Status", 0x05, 1, 0, 1, 0), 0, 1, 1, out var status).Fail);
            Assert.Equal(new byte[] { 0x0C }, status);
            _api.ReadDataFifo(new SQspiCommandParameters("Read UID", 0x5A, 1, 1, 1, 3, 0, 8), 0x70, 1, 15, out var uniqueId);
            Assert.Equal(Rig.UniqueId, uniqueId);
        }

        [Fact]
        public void WriteCmdFifoDataWritesWithWriteEnableAndWaitsForReady()
        {
            // With write enable requested, both register bytes land. The flash clears its write
            // enable latch after the write, so the second call, without write enable, leaves
            // status at 0x3C.
            var response = _api.WriteCmdFifoData(WriteRegisters, 0, new byte[] { 0x3C, 0x08 }, true, true);
            Assert.False(response.Fail);
            Assert.Equal(0x3C, _flash.Status);
            Assert.Equal(0x08, _flash.Configuration);

            _api.WriteCmdFifoData(WriteRegisters, 0, new byte[] { 0x00, 0x00 }, false, true);
            Assert.Equal(0x3C, _flash.Status);
        }

        [Fact]
        public void WriteCmdFifoDataFailsWhenNeverReadyOrInError()
        {
            // A short DMA timeout keeps the never-ready case fast, and it is the value the failure
            // message repeats.
            _api.DmaTimeoutMs = 20;
            var neverReady = new SQspiCommandParameters("Write Registers", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFF7F, 0x80, 0xFFFFFFFF);
            var response = _api.WriteCmdFifoData(neverReady, 0, new byte[] { 0x04 }, true, true);
            Assert.True(response.Fail);
            Assert.Contains("not ready after 20 ms", response.ResponseString);

            // This call writes 0x04 to status, and the flash keeps it because neither of bits 0
            // and 1 is set. The failing response carries that 0x04 as its value.
            var errorBit = new SQspiCommandParameters("Write Registers", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFB);
            response = _api.WriteCmdFifoData(errorBit, 0, new byte[] { 0x04 }, true, true);
            Assert.True(response.Fail);
            Assert.Equal(0x04u, response.ResponseValue);
        }

        [Fact]
        public void EnableWren2SendsWriteEnableFirst()
        {
            // Command 0x41 only acts when the flash's write enable latch is set, so factory mode
            // turns on only when the first argument asks for write enable.
            Assert.False(_api.EnableWren2(0, 0x41, 0, 0, 0).Fail);
            Assert.False(_flash.FactoryMode);

            Assert.False(_api.EnableWren2(1, 0x41, 0, 0, 0).Fail);
            Assert.True(_flash.FactoryMode);
        }

        [Fact]
        public void OverloadsOf001AddressAsTheyAreGiven()
        {
            Array.Clear(_flash.Memory);
            // With a count of 1, only the block at 0x10000 is erased, and 0x20000 stays 0.
            _api.EraseDevice(BlockErase, 1, 0x10000, 0x10000, 0x10000, 8000);
            Assert.False(_api.EndVerifyData(9000).Fail);
            Assert.Equal(0xFF, _flash.Memory[0x10000]);
            Assert.Equal(0, _flash.Memory[0x20000]);

            var data = Rig.Image(512);
            data.CopyTo(_flash.Memory, 0x400);
            var read = new byte[512];
            // This read returns the image copied to 0x400, and the verify below passes against the
            // same image.
            _api.ReadData(FastRead, 2, 1, 512, 256, read, 1000);
            Assert.Equal(data, read);

            _api.SetTargetData(data.Length, data);
            _api.BeginVerifyData(FastRead, 1, 512, 512, 2, 512);
            Assert.False(_api.EndVerifyData(9000).Fail);
        }
    }
}
