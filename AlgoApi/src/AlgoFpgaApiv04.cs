using System.Collections.Generic;
using System.Diagnostics;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoApi
{
    /// <summary>
    /// The version 04 API, built from AlgoFpgaApi's own transfers.
    /// </summary>
    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        public AlgoFpgaApiv04(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
            : base(dutHardware, control, dut, data)
        {
        }

        /// <summary>
        /// Fails when the read does not succeed.
        /// </summary>
        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint pageCount, uint byteCount, out byte[] data)
        {
            var result = ReadSpecialMemory(CommandBytes(command, address, command.Dummy / 8), pageCount * byteCount, (uint)DmaTimeoutMs);
            data = result.ResponseData;
            return new spiApiResponse
            {
                Fail = result.Status != spiApiResponseStatus.Success,
                ResponseString = $"{command.Name}: {result.Status}",
                ResponseValue = (uint)result.Status
            };
        }

        /// <summary>
        /// The ready condition is (status &amp; ~StatusCheckMask) == StatusCheckExp. Fails, with the
        /// status as ResponseValue, when a bit outside StatusCheckError is set or DmaTimeoutMs passes.
        /// </summary>
        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady)
        {
            var timeout = (uint)DmaTimeoutMs;
            if (writeEnable)
            {
                WriteSpecialMemory(new[] { (byte)command.WriteEnableCmd }, null, timeout);
            }

            var response = WriteSpecialMemory(CommandBytes(command, address, 0), data, timeout);
            if (!waitReady || response.Fail)
            {
                return response;
            }

            var timer = Stopwatch.StartNew();
            do
            {
                response.ResponseValue = ReadSpecialData((byte)command.StatusCheckCmd, 1, timeout).ResponseData[0];
                if ((response.ResponseValue & ~command.StatusCheckError) != 0)
                {
                    response.Fail = true;
                    response.ResponseString = $"{command.Name}: device error in status";
                    return response;
                }

                if ((response.ResponseValue & ~command.StatusCheckMask) == command.StatusCheckExp)
                {
                    return response;
                }
            } while (timer.ElapsedMilliseconds <= DmaTimeoutMs);

            response.Fail = true;
            response.ResponseString = $"{command.Name}: not ready after {DmaTimeoutMs} ms";
            return response;
        }

        /// <summary>
        /// Fails when either command times out.
        /// </summary>
        public spiApiResponse EnableWren2(uint enable, byte command, uint address, uint addressByteCount, int delay)
        {
            var response = new spiApiResponse { Fail = false };
            if (enable != 0 && (SendCommand(out var status, 0x06, 0, 0) || SendCommand(out status, command, address, addressByteCount, delay)))
            {
                response.Fail = true;
                response.ResponseValue = status;
                response.ResponseString = $"Command 0x{command:X2} timed out";
            }
            return response;
        }

        /// <summary>
        /// The block size and timeout are the page length and the 8000 ms the four-argument form uses.
        /// </summary>
        public spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address, uint blockSize, uint timeoutMs)
        {
            return EraseDevice(command, numberOfPages, pageLength, address);
        }

        /// <summary>
        /// The page size is the page length again.
        /// </summary>
        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset, long pageSize)
        {
            return BeginVerifyData(command, numberOfPages, pageLength, sliceSizeByte, sliceoffset);
        }

        /// <summary>
        /// Reads numberOfSlices slices of sliceSize bytes from memorySliceOffSet times sliceSize, in
        /// pages of pageSize bytes.
        /// </summary>
        public spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs)
        {
            return ReadData(command, memorySliceOffSet * sliceSize / pageSize, numberOfSlices * sliceSize / pageSize, pageSize, data, timeoutMs);
        }

        /// <summary>
        /// The instruction, AddressByteCount address bytes (most significant first) and the dummy
        /// bytes.
        /// </summary>
        private static byte[] CommandBytes(SQspiCommandParameters command, uint address, uint dummyBytes)
        {
            var bytes = new List<byte> { command.Instruction };
            for (var i = (int)command.AddressByteCount - 1; i >= 0; i--)
            {
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(new byte[dummyBytes]);
            return bytes.ToArray();
        }
    }
}
