// Stand-in for the programmer framework's standard SPI operations (AlgoDioBase.StdOperations):
// ID check, power up and down, and the main flash region with its program, verify, blank-check
// and read operations, all through the FPGA API.
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase.StdOperations
{
    /// <summary>
    /// Reads the JEDEC ID (0x9F) and stops the job when it is not the settings' ChipId.
    /// </summary>
    public class IdCheckOperation : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly StdSpiAlgorithmSettings _parms;

        public IdCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public string Name => "ID Check";
        public bool Enabled { get; set; } = true;

        public void Run()
        {
            var command = new SQspiCommandParameters("Read ID", 0x9F, 1, 0, 1, 0);
            var response = _api.ReadDataFifo(command, 0, 1, (uint)_parms.ChipId.Length, out var id);
            if (response.Fail || !id.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.DeviceInitialization,
                    _api.CreateStringFromBuffer("Device ID mismatch - Actual: ", id) + _api.CreateStringFromBuffer("Expected: ", _parms.ChipId));
            }
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    /// <summary>
    /// Sets the clock, bus width and mode from the settings, then powers Vcc and Vio.
    /// </summary>
    public class PowerUpOperation : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly StdSpiAlgorithmSettings _parms;

        public PowerUpOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public string Name => "Power Up";
        public bool Enabled { get; set; } = true;

        public void Run()
        {
            _api.ClockSpeed = _parms.ClockSpeed;
            _api.DataWidth = _parms.DataWidth;
            _api.DataMode = _parms.DataMode;
            _api.VccPowerUp((int)_parms.IoVoltage / 100f);
            _api.VioPowerUp((int)_parms.IoVoltage / 100f);
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    public class PowerDownOperation : IRun
    {
        private readonly IAlgoFpgaV04 _api;

        public PowerDownOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms)
        {
            _api = api;
        }

        public string Name => "Power Down";
        public bool Enabled { get; set; } = true;

        public void Run()
        {
            _api.VioPowerDown();
            _api.VccPowerDown();
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    /// <summary>
    /// The main flash region, in pages of the settings' page size.
    /// </summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        public FlashOperationCrc32(string name, long numPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parms, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : this(name, numPages, regionFeature, api, parms, readCommand, readCommand, writeCommand)
        {
        }

        public FlashOperationCrc32(string name, long numPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parms, SQspiCommandParameters readCommand, SQspiCommandParameters blankCheckReadCommand,
            SQspiCommandParameters writeCommand)
            : base(name, numPages, parms.PageSize, 0, parms.BlankState, numPages * parms.PageSize, true, 0, regionFeature)
        {
            Operations.Add(new FlashProgramOperation(api, parms, writeCommand));
            Operations.Add(new FlashVerifyOperation(api, parms, readCommand));
            Operations.Add(new FlashReadOperation(api, parms, readCommand));
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parms, blankCheckReadCommand));
        }
    }

    /// <summary>
    /// What the flash region's operations share: the API, the settings, their command, and the
    /// check that turns a failed response into an error with the operation's name.
    /// </summary>
    public abstract class FlashRegionOperation : IOperation
    {
        protected FlashRegionOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters command)
        {
            Api = api;
            Parms = parms;
            Command = command;
        }

        public abstract string Name { get; }
        protected IAlgoFpgaV04 Api { get; }
        protected StdSpiAlgorithmSettings Parms { get; }
        protected SQspiCommandParameters Command { get; }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        protected void Check(spiApiResponse response, ErrorCodes code)
        {
            if (response.Fail)
            {
                throw new ViperException(code, $"{Name} - {response.ResponseString}");
            }
        }
    }

    public class FlashProgramOperation : FlashRegionOperation, IConsumeData
    {
        public FlashProgramOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters writeCommand)
            : base(api, parms, writeCommand)
        {
        }

        public override string Name => "Program";

        public void BeginWrite(IMultiSlice slice)
        {
            Check(Api.BeginWriteData(Command, slice.NumberOfSlices, Parms.PageSize, slice.SliceOffset), ErrorCodes.OperationFailed);
        }

        public void EndWrite(IMultiSlice slice)
        {
            Check(Api.EndVerifyData(), ErrorCodes.OperationFailed);
        }
    }

    /// <summary>
    /// Compares the region with the data in the DUT's input buffer.
    /// </summary>
    public class FlashVerifyOperation : FlashRegionOperation, IConsumeDataV3
    {
        public FlashVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters readCommand)
            : base(api, parms, readCommand)
        {
        }

        public override string Name => "Verify";

        public void BeginWrite(IMultiSlice slice)
        {
            Check(Api.BeginVerifyData(Command, slice.NumberOfSlices, Parms.PageSize, Parms.PageSize, slice.SliceOffset, Parms.PageSize), ErrorCodes.Verify);
        }

        public void EndWrite(IMultiSlice slice)
        {
            Check(Api.EndVerifyData(), ErrorCodes.Verify);
        }

        public void EndRange(int[] rangeCrcs)
        {
        }
    }

    /// <summary>
    /// A verify against pages of the blank state.
    /// </summary>
    public class FlashBlankCheckOperation : FlashVerifyOperation, IRepeatDataV3
    {
        public FlashBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters readCommand)
            : base(api, parms, readCommand)
        {
        }

        public override string Name => "Blank Check";
        public byte[] RepeatData => Enumerable.Repeat(Parms.BlankState, (int)Parms.PageSize).ToArray();
    }

    public class FlashReadOperation : FlashRegionOperation, IProduceData
    {
        public FlashReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters readCommand)
            : base(api, parms, readCommand)
        {
        }

        public override string Name => "Read";

        public void Read(IMultiSlice slice)
        {
            Check(Api.ReadData(Command, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)Parms.PageSize,
                (uint)Parms.PageSize, slice.Data, (uint)Parms.BusyTimeoutMs), ErrorCodes.OperationFailed);
        }
    }
}
