namespace AlgoApi
{
    /// <summary>
    /// One SPI command: its opcode and bus widths, address length, dummy clocks, and the status
    /// check the state machine makes after it (status read command, write enable command, and
    /// the ready mask, expected value and error mask; a 1 in a mask is a bit not looked at).
    /// </summary>
    public struct SQspiCommandParameters
    {
        public string Name;
        public byte Instruction;
        public uint CmdBusWidth;
        public uint AddrBusWidth;
        public uint DataBusWidth;
        public uint AddressByteCount;
        public DataXferMode Mode;
        public uint Dummy;
        public uint StatusCheckCmd;
        public uint WriteEnableCmd;
        public uint StatusCheckMask;
        public uint StatusCheckExp;
        public uint StatusCheckError;

        public SQspiCommandParameters(string name, byte instruction, uint cmdBusWidth, uint addrBusWidth, uint dataBusWidth,
            uint addressByteCount, DataXferMode mode = DataXferMode.Sdr, uint dummy = 0, uint statusCheckCmd = 0,
            uint writeEnableCmd = 0, uint statusCheckMask = 0, uint statusCheckExp = 0, uint statusCheckError = 0)
        {
            Name = name;
            Instruction = instruction;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addrBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCount;
            Mode = mode;
            Dummy = dummy;
            StatusCheckCmd = statusCheckCmd;
            WriteEnableCmd = writeEnableCmd;
            StatusCheckMask = statusCheckMask;
            StatusCheckExp = statusCheckExp;
            StatusCheckError = statusCheckError;
        }
    }

    /// <summary>
    /// The outcome of an API call: Fail with its reason, and the state machine or device status.
    /// </summary>
    public struct spiApiResponse
    {
        public bool Fail;
        public string ResponseString;
        public uint ResponseValue;
    }

    /// <summary>
    /// The outcome of a read: its status and the bytes read.
    /// </summary>
    public struct apiResponseDetails
    {
        public spiApiResponseStatus Status;
        public byte[] ResponseData;
    }
}
