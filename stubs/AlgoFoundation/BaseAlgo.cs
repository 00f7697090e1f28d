// Stand-in for the programmer framework's algorithm base class (AlgoFoundation.BaseAlgo): the
// device description the host shows, the regions and operations an algorithm sets up in Init,
// and Execute, which runs a job's operation queue on the DUT.
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase.StdOperations;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoFoundation
{
    public abstract class BaseAlgo : FpgaApiFramework
    {
        public static DAIOLogger Logger { get; } = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<int> AdapterIds { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string FootNotes { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        public long NumUserPages { get; set; }
        public long PageSize { get; set; } = 256;
        public byte BlankState { get; set; } = 0xFF;
        public byte StatusRegisterMask { get; set; }
        public byte[] ChipId { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public DataBusWidth DataWidth { get; set; } = DataBusWidth.Bit1;
        public DataXferMode DataMode { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }

        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public FlashOperationCrc32 FlashCrc32 { get; set; }

        /// <summary>
        /// The regions in the order the job's region indices count them.
        /// </summary>
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        /// <summary>
        /// The user's job choice: 0 program and verify, 1 verify only.
        /// </summary>
        public int JobProcessEnum { get; set; }

        /// <summary>
        /// The user's erase and blank-check choice: 1 erase, 2 blank check, 3 erase and blank check,
        /// 4 blank check, erase and blank check.
        /// </summary>
        public int JobBceProcessEnum { get; set; }

        /// <summary>
        /// The ranges of the regions that the user's data covers.
        /// </summary>
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();
        public int OtpDataFlags { get; set; }

        public abstract void Init();
        public abstract string CollectDeviceInfo();

        /// <summary>
        /// Returns true when there are validation errors.
        /// </summary>
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 16) | ((long)version << 8) | ((long)algoTypeVersion << 4) | (long)algoFlavor;
        }

        public static List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',').Select(a => int.Parse(a.Trim())).ToList();
        }

        public static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',').Select(p => p.Trim()).ToList();
        }

        /// <summary>
        /// Validates every operation of the lists; true when any reports errors.
        /// </summary>
        protected static bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            var hasErrors = false;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                hasErrors |= operation.Validate(errors);
            }
            return hasErrors;
        }

        /// <summary>
        /// The Execute Method: runs the queue the algorithm builds for the flow between PowerUp and
        /// PowerDown; PowerDown also runs when a step fails.
        /// </summary>
        public void Execute(ExecutionFlowType type, int[] enabledRegions, IDutData dutData)
        {
            var queue = ((IDriverOperationQueue)this).ConstructOperationQueue(type, enabledRegions);
            PowerUp.Run();
            try
            {
                foreach (var step in queue)
                {
                    RunStep(step, dutData);
                }
            }
            finally
            {
                PowerDown.Run();
            }
        }

        /// <summary>
        /// Region steps work on each listed region's host buffer as one range of all its pages.
        /// </summary>
        private void RunStep(DriverOperation step, IDutData dutData)
        {
            Logger.Info($" DUT{DutId} - {step.Type} {step.Operation?.Name}");
            if (step.Type is DriverOperationType.DriverOperation or DriverOperationType.Erase)
            {
                step.Operation.Run();
                return;
            }

            foreach (var region in step.Regions.Select(index => MemoryRegions[index]))
            {
                switch (step.Type)
                {
                    case DriverOperationType.Program:
                        foreach (var operation in region.Operations.OfType<IConsumeData>().Where(o => o is not IConsumeDataV3))
                        {
                            Consume(operation, region, region.Data, dutData);
                        }
                        break;
                    case DriverOperationType.Verify:
                        foreach (var operation in region.Operations.OfType<IConsumeDataV3>())
                        {
                            Consume(operation, region, region.Data, dutData);
                        }
                        break;
                    case DriverOperationType.Read:
                        foreach (var operation in region.Operations.OfType<IProduceData>())
                        {
                            operation.BeginRange(region, 0);
                            operation.Read(new MultiSlice(region.TotalPages, region.Data));
                            operation.EndRange();
                        }
                        break;
                    case DriverOperationType.BlankCheck:
                        BlankCheck(region, dutData);
                        break;
                    case DriverOperationType.BlankCheckBeforeErase:
                        try
                        {
                            BlankCheck(region, dutData);
                            Logger.Info($" {region.Name} is blank");
                        }
                        catch (ViperException e)
                        {
                            Logger.Info($" {region.Name} is not blank: {e.Message}");
                        }
                        break;
                }
            }
        }

        private void BlankCheck(MemoryRegionV4 region, IDutData dutData)
        {
            foreach (var operation in region.BlankCheckOperation)
            {
                var pattern = operation.RepeatData;
                var blank = Enumerable.Range(0, region.Data.Length).Select(i => pattern[i % pattern.Length]).ToArray();
                Consume(operation, region, blank, dutData);
            }
        }

        /// <summary>
        /// Puts the data into the DUT's input buffer, then runs the operation over the region.
        /// </summary>
        private void Consume(IConsumeData operation, MemoryRegionV4 region, byte[] data, IDutData dutData)
        {
            dutData.WriteToDuts(new[] { DutId }, data, data.Length);
            var slice = new MultiSlice(region.TotalPages, data);
            operation.BeginRange(region, 0);
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
            if (operation is IConsumeDataV3 compare)
            {
                compare.EndRange(new int[0]);
            }
            else
            {
                operation.EndRange();
            }
        }

        private class MultiSlice : IMultiSlice
        {
            public MultiSlice(long numberOfSlices, byte[] data)
            {
                NumberOfSlices = numberOfSlices;
                Data = data;
            }

            public long SliceOffset => 0;
            public long NumberOfSlices { get; }
            public long Length => Data.Length;
            public byte[] Data { get; }
        }
    }
}
