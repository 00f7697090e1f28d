namespace AlgoApi
{
    /// <summary>
    /// Version 04 of the API: command transfers built from the command parameters, and the
    /// overloads the algorithms call with their block size, slice size and timeouts.
    /// </summary>
    public interface IAlgoFpgaV04 : IAlgoApi
    {
        /// <summary>
        /// Sends the instruction, its address and dummy bytes, then reads pageCount times byteCount
        /// bytes.
        /// </summary>
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint pageCount, uint byteCount, out byte[] data);

        /// <summary>
        /// Sends the write enable command first when asked, then the instruction, address and data
        /// in one frame; with waitReady, polls the status until the command's ready condition holds.
        /// </summary>
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool writeEnable, bool waitReady);

        /// <summary>
        /// When enable is not zero, sends write enable (0x06) and then the command.
        /// </summary>
        spiApiResponse EnableWren2(uint enable, byte command, uint address, uint addressByteCount, int delay);

        spiApiResponse EraseDevice(SQspiCommandParameters command, uint numberOfPages, uint pageLength, uint address, uint blockSize, uint timeoutMs);
        spiApiResponse BeginVerifyData(SQspiCommandParameters command, long numberOfPages, long pageLength, long sliceSizeByte, long sliceoffset, long pageSize);
        spiApiResponse ReadData(SQspiCommandParameters command, uint memorySliceOffSet, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs);
    }
}
