/*
 * Programs, verifies, blank-checks and reads the secured OTP area of the device through the QSPI
 * command FIFO of the FPGA API, one page (OtpPageSize) per slice. The write, verify and
 * blank-check operations issue the Enter Secured OTP command in BeginRange and the Exit Secured
 * OTP command at the end of the range. In between, each BeginWrite starts a transfer for a run of
 * slices and the matching EndWrite collects its status through EndVerifyData. The read operation
 * enters and leaves OTP mode inside every Read call instead. Every operation forms the device
 * address as the slice offset plus the memPageOffset given to its constructor.
 */
namespace AlgoMcxMx25
{
    using System;
    using System.Collections.ObjectModel;

    using AlgoBase;
    using AlgoFoundation;
    using AlgoApi;

    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;

    using ViperExceptions;


    /// <summary>
    /// Programming step: BeginRange must run before any BeginWrite/EndWrite pair so the device is
    /// in OTP mode, and EndRange takes it back out after the last slice.
    /// </summary>
    [Serializable]
    public class OtpWriteOperation : IConsumeData
    {
        private AlgoMx25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _writeCommand;
        /// <summary>
        /// Added to every slice offset, so slice offsets stay relative to the OTP area while the
        /// device sees absolute addresses.
        /// </summary>
        private uint _memOffset;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Starts true, and the constructor sets it true again; callers can switch the step off
        /// through Enabled.
        /// </summary>
        private bool _enabled = true;

        public OtpWriteOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters writeCommand, uint memPageOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._writeCommand = writeCommand;
            this._memOffset = memPageOffset;
            this._enabled = true;
        }

        public string Name
        {
            get
            {
                return "Program";
            }
        }

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        /// <summary>
        /// True only for this OTP class; verify, blank check and read all report false.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// One slice is one OTP page, so the slice indexes handed to BeginWrite count pages.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return this._parms.OtpPageSize;
            }
        }

        /// <summary>
        /// Neither region nor startSliceIndex is used; the only effect is switching the device into
        /// its secured OTP area.
        /// </summary>
        public void BeginRange( IMemoryRegion region, long startSliceIndex)
        {
            var blockCommand = new SQspiCommandParameters(
                    "Enter Secured OTP",
                    0xB1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            // A failure here throws before any slice is written, so nothing is programmed outside
            // OTP mode.
            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to enter secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");

        }

        /// <summary>
        /// Starts programming slice.NumberOfSlices pages of OtpPageSize bytes at SliceOffset +
        /// _memOffset; with SliceOffset 0x100 and _memOffset 0x1000 the write starts at 0x1100. The
        /// error text reports SliceOffset without the added offset.
        /// </summary>
        public void BeginWrite( IMultiSlice slice)
        {
            var result = this._api.BeginWriteData(this._writeCommand, slice.NumberOfSlices, this._parms.OtpPageSize, slice.SliceOffset + this._memOffset);

            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationFailed, string.Format("OTP Program - Address: {0} - {1}"
                    , slice.SliceOffset, result.ResponseString));
        }

        /// <summary>
        /// Programming is checked through the same EndVerifyData call used by verify and blank
        /// check; a failed status throws OperationFailed with the status value in hex.
        /// </summary>
        public void EndWrite( IMultiSlice slice)
        {
            var result = this._api.EndVerifyData(9000);

            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationFailed, string.Format("OTP Program {0} - Status:0x{1:X8}", result.ResponseString, result.ResponseValue));
        }


        /// <summary>
        /// Builds the same command as BeginRange with only the name and opcode changed, returning
        /// the device to its normal array.
        /// </summary>
        public void EndRange()
        {

            var blockCommand = new SQspiCommandParameters(
                    "Exit Secured OTP",
                    0xC1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to exit secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");
        }

        /// <summary>
        /// Reports no validation errors; returning false here means nothing was found wrong.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Read-back comparison step that uses the same enter/exit bracketing and per-slice addressing
    /// as the write operation, but with the read command and BeginVerifyData.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperation : IConsumeDataV3
    {
        private AlgoMx25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _readCommand;
        private uint _memOffset;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get
            {
                return "Verify";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public long SliceSize
        {
            get
            {
                return this._parms.OtpPageSize;
            }
        }

        /// <summary>
        /// Fields are filled in the same order and with the same meaning as in OtpWriteOperation.
        /// </summary>
        public OtpVerifyOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memPageOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            this._memOffset = memPageOffset;
            this._enabled = true;
        }

        /// <summary>
        /// Enter failure throws OperationNotSupported, the same code used by the other OTP
        /// operations for this command.
        /// </summary>
        public void BeginRange( IMemoryRegion region, long startSliceIndex)
        {
            var blockCommand = new SQspiCommandParameters(
                    "Enter Secured OTP",
                    0xB1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to enter secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");
        }

        /// <summary>
        /// The CRC array is ignored; this overload is the one in this class that takes the device
        /// out of OTP mode.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {

            var blockCommand = new SQspiCommandParameters(
                    "Exit Secured OTP",
                    0xC1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to exit secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");
        }

        /// <summary>
        /// Passes OtpPageSize twice and SliceSize once, which are all the same value here, with the
        /// device address SliceOffset + _memOffset worked out as in the write operation.
        /// </summary>
        public void BeginWrite( IMultiSlice slice)
        {
            var result = this._api.BeginVerifyData(this._readCommand
                , slice.NumberOfSlices, this._parms.OtpPageSize
                , SliceSize, slice.SliceOffset + this._memOffset
                , this._parms.OtpPageSize);

            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, string.Format("OTP Verify - Page: {0} - {1}",
                    slice.SliceOffset, result.ResponseString));
        }

        /// <summary>
        /// Every failure in this class, compare or command, is reported as OperationNotSupported.
        /// </summary>
        public void EndWrite( IMultiSlice slice)
        {
            var result = this._api.EndVerifyData(9000);

            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, string.Format("OTP Verify {0}",
                    result.ResponseString));
        }

        /// <summary>
        /// Does not leave OTP mode; only EndRange(int[]) sends the exit command.
        /// </summary>
        public void EndRange()
        {
            //nop
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank-check step: reads pages back with the same verify calls as OtpVerifyOperation and
    /// hands out one page of 0xFF bytes as its repeat data.
    /// </summary>
    [Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3
    {
        private AlgoMx25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _readCommand;
        /// <summary>
        /// Built once in the constructor and returned as-is by RepeatData.
        /// </summary>
        private byte[] _buffer;
        private uint _memOffset;

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this._enabled = value;
            }
        }

        public string Name
        {
            get
            {
                return "Verify OTP";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public long SliceSize
        {
            get
            {
                return this._parms.OtpPageSize;
            }
        }

        /// <summary>
        /// The setter discards its value, so RepeatLength always equals OtpPageSize.
        /// </summary>
        public long RepeatLength
        {
            get
            {
                return this._parms.OtpPageSize;
            }
            set
            {
            }
        }

        /// <summary>
        /// Assignments are discarded; the getter always returns the 0xFF page built in the
        /// constructor, the same array each time.
        /// </summary>
        public byte[] RepeatData
        {
            get
            {
                return this._buffer;
            }
            set
            {
            }
        }

        public OtpBlankCheckOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memPageOffset)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            this._memOffset = memPageOffset;
            this._enabled = true;
            // One byte per OTP page byte; with an OtpPageSize of 0 the buffer is empty and the
            // loop does nothing.
            this._buffer = new byte[this._parms.OtpPageSize];
            for (int i = 0; i < this._parms.OtpPageSize; i++)
            {
                this._buffer[i] = 0xFF;
            }
        }
                
        public void BeginRange( IMemoryRegion region, long startSliceIndex)
        {
            var blockCommand = new SQspiCommandParameters(
                "Enter Secured OTP",
                0xB1,
                1,
                0,
                0,
                0,
                0,
                8,
                5,
                6,
                0xFE,
                0,
                0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to enter secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");
        }

        /// <summary>
        /// Errors here and in EndWrite use ErrorCodes.Failure, unlike the verify operation.
        /// </summary>
        public void BeginWrite( IMultiSlice slice)
        {
            var result = this._api.BeginVerifyData(this._readCommand
               , slice.NumberOfSlices, this._parms.OtpPageSize
               , SliceSize, slice.SliceOffset + this._memOffset
               , this._parms.OtpPageSize);

            if (result.Fail)
                throw new ViperException(ErrorCodes.Failure, string.Format("OTP BlankCheck - Page: {0} - {1}",
                    slice.SliceOffset, result.ResponseString));
        }
        
        public void EndWrite( IMultiSlice slice)
        {

            var result = this._api.EndVerifyData(9000);

            if (result.Fail)
                throw new ViperException(ErrorCodes.Failure, string.Format("OTP BlankCheck {0}",
                    result.ResponseString));
        }

        /// <summary>
        /// Both EndRange overloads send the exit command, so whichever one the caller uses, the
        /// device leaves OTP mode.
        /// </summary>
        public void EndRange()
        {
            var blockCommand = new SQspiCommandParameters(
                    "Exit Secured OTP",
                    0xC1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to exit secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");

        }

        public void EndRange(int[] rangeCrcs)
        {
            var blockCommand = new SQspiCommandParameters(
                    "Exit Secured OTP",
                    0xC1,
                    1,
                    0,
                    0,
                    0,
                    0,
                    8,
                    5,
                    6,
                    0xFE,
                    0,
                    0xFF);

            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to exit secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");

        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

    }
    
    /// <summary>
    /// Read step whose every Read call enters OTP mode, reads the slices into dataSlice.Data,
    /// leaves OTP mode and resets the command interface, so no OTP state carries over between
    /// calls.
    /// </summary>
    [Serializable]
    internal class OtpReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// Set by BeginRange and read in Read for the slice size in bytes; Read before any
        /// BeginRange dereferences null.
        /// </summary>
        private IMemoryRegion _currentRegion;
        private SQspiCommandParameters _readCommand;
        /// <summary>
        /// Taken from OtpPageSize at construction but writable through SliceSize, unlike the other
        /// OTP operations.
        /// </summary>
        private long _pageSize;
        /// <summary>
        /// Only used in the log message in Read.
        /// </summary>
        private uint _startOffset;
        private uint _memOffset;


        public OtpReadOperation(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memPageOffset)
        {
            this._api = api;
            this._parms = parameters;
            this._pageSize = this._parms.OtpPageSize;
            this._readCommand = readCommand;
            this._memOffset = memPageOffset;
            this.Enabled = true;
        }

        #region IProduceData Members

        /// <summary>
        /// Reads dataSlice.NumberOfSlices pages starting at SliceOffset + _memOffset into
        /// dataSlice.Data; SliceOffset and NumberOfSlices are cast to uint, so values above uint
        /// range wrap.
        /// </summary>
        public void Read( IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", this._parms.DutId, this._startOffset, this._parms.OtpPageSize);
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", this._parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            var blockCommand = new SQspiCommandParameters(
                   "Enter Secured OTP",
                   0xB1,
                   1,
                   0,
                   0,
                   0,
                   0,
                   8,
                   5,
                   6,
                   0xFE,
                   0,
                   0xFF);

            // An enter failure throws before ReadData, so the exit command is not sent in that
            // case.
            var result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to enter secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");


            // The exit command below still runs after the read; a failed read is reported once
            // the chip has left OTP mode.
            var readResult = this._api.ReadData(this._readCommand
                 , (uint)dataSlice.SliceOffset + this._memOffset
                 , (uint)dataSlice.NumberOfSlices
                 , (uint)this._currentRegion.SliceSizeBytes
                 , (uint)this._parms.OtpPageSize
                 , dataSlice.Data
                 , (uint)this._parms.BusyTimeoutMs);


            blockCommand = new SQspiCommandParameters(
                "Exit Secured OTP",
                0xC1,
                1,
                0,
                0,
                0,
                0,
                8,
                5,
                6,
                0xFE,
                0,
                0xFF);

            // If the exit fails, its exception is thrown in place of any read failure and
            // ResetCommandInterface is skipped.
            result = this._api.WriteCmdFifoData(blockCommand, 0, new byte[] { }, false, true);
            if (result.Fail)
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to exit secured OTP area - Status: {result.ResponseValue:X} - {result.ResponseString} ");


            // Runs after both commands and before the read status is checked, so the interface is
            // reset even when the read itself failed.
            this._api.ResetCommandInterface();

            if (readResult.Fail)
                throw new ViperException(ErrorCodes.OperationFailed, $"OTP Read - Address: {dataSlice.SliceOffset} - {readResult.ResponseString}");
        }
      
        /// <summary>
        /// Stores the region for Read and the byte offset of the first slice; startSliceIndex 3
        /// with a 0x200-byte page gives _startOffset 0x600.
        /// </summary>
        public void BeginRange( IMemoryRegion region, long startSliceIndex)
        {
            this._currentRegion = region;
            this._startOffset = (uint)(startSliceIndex * this._parms.OtpPageSize);
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Changing this alters the reported slice size but not the page size passed to ReadData,
        /// which still comes from OtpPageSize.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return this._pageSize;
            }
            set
            {
                this._pageSize = value;
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IOperation Members

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Set true in the constructor.
        /// </summary>
        public bool Enabled { get; set; }

        public string Name
        {
            get
            {
                return "Read OTP";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
