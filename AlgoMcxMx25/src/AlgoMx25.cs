/*
 * Describes one Macronix serial NOR flash part to the driver framework and builds the work run on
 * it. The constructor fixes identity, size, timing and the status-register footnote. Init then
 * builds one settings object from those values and creates the flash region plus the pre-, post-
 * and erase operations, all holding that same settings object. ConstructOperationQueue picks those
 * operations by list index to build an ordered queue per job, after writing the job kind into the
 * shared settings. It depends on Parameters and the operation lists that Init fills. Two helpers
 * set OtpDataFlags from the ranges a job touches in region 1.
 */
using ViperExceptions;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using Newtonsoft.Json;
using DataIO.Viper.DriverInterface.Driver;
using ManufacturerList = AlgoFoundation.ManufacturerList;

namespace AlgoMcxMx25
{
    /// <summary>
    ///     Algorithm for Macronix devices in MX25V family serial NOR flash
    ///     Main memory, Status and Configuration Registers
    /// </summary>
    public class AlgoMx25 : BaseAlgo, IDriverOperationQueue
    {
        /// <summary>
        ///     AlgoMx25 Default Constructor
        /// </summary>
        public AlgoMx25()
        {
            Name = "Macronix MX25 support";
            DriverFeature = "Main Memory and Status Register";
            Keywords = "Serial NOR Flash";

            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            ReleaseStatus = DriverReleaseStatus.Dev;

            DeviceId = 0x397b;
            MemorySize = "16MBit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25V1606FM2I03";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";
            // 8192 pages sends AlgoMx25Erase down its 64K block path, which makes two erase calls
            // of 16 blocks each.
            NumUserPages = 8192L;
            // This mask also picks the footnote text below, and Init passes it on to Parameters.
            StatusRegisterMask = 0xBC;
            IoVoltage = VoltageLevel.V33;
            ChipId = new byte[] { 0xC2, 0x20, 0x15 };
            PartNamesString = "MX25V1606FM2I03";
            // With this flag on, program jobs also queue the factory-mode operation right after
            // the register clear.
            FactoryMode = true;
            // DriverId is derived from the four values set above, so this line must stay after
            // them, and changing any of them changes the id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz25;

            FootNotes = "Device Register Information:";
            // The branch is chosen by StatusRegisterMask. With 0xBC set above, none of the three
            // listed values match, so the final branch describing BP[3:0] on bits 5-2 is appended.
            if (StatusRegisterMask == 0x8C) // BP2
            {
                FootNotes += "\r\nStatus Register:\r\n" +
                             "  Bit        Name                            Settings:    \r\n" +
                             "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                             "  3-2        BP[1:0]                         See Protected Area table";
            }
            else if (StatusRegisterMask == 0x9C) // BP3
            {
                FootNotes += "\r\nStatus Register:\r\n" +
                             "  Bit        Name                            Settings:    \r\n" +
                             "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                             "  4-2        BP[2:0]                         See Protected Area table";
            }
            else if (StatusRegisterMask == 0xAC) // BP4
            {
                FootNotes += "\r\nStatus Register:\r\n" +
                             "  Bit        Name                            Settings:    \r\n" +
                             "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                             "   5         BP[3]\r\n" +
                             "  3-2        BP[1:0]                         See Protected Area table";
            }
            else
            {
                FootNotes += "\r\nStatus Register:\r\n" +
                             "  Bit        Name                            Settings:    \r\n" +
                             "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                             "  5-2        BP[3:0]                         See Protected Area table";
            }

            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        [Configurable("Security Area Flags", ConfigurationAccess.Both)]
        public byte SecurityAreaFlags { get; set; }

        /// <summary>
        ///     Algo settings that can be configured by the user.
        ///     Can not be changed by the user once validated.
        /// </summary>
        public AlgoMx25AlgorithmSettings Parameters { get; set; }

        /// <summary>
        ///     Status Register 3 Content.  Used to provide similar support as other Macronix devices
        /// </summary>
        [Configurable("Status Register 3", ConfigurationAccess.Both)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Set to true to enable factory mode
        /// </summary>
        public bool FactoryMode { get; set; }

        /// <summary>
        /// Overridden abstract method, initalize all memory regions.
        /// </summary>
        public override void Init()
        {            
            // Both lists are built from the comma-separated strings set in the constructor, so any
            // change to those strings must happen before Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Get API
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These two command descriptors go only to the flash region below, while the erase and
            // register-clear operations build their own commands.
            var readCommand = new SQspiCommandParameters("Fast Read", 0x3B, 1, 1, 2, 3, 0, 8);
            var writeCommand = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // One settings instance is shared by the region and by every operation created here,
            // so a later change such as JobOperation in ConstructOperationQueue is seen by all of
            // them. Its values are assigned from this algo's properties at the moment Init runs.
            Parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                StatusRegisterMask = StatusRegisterMask,
            };
 
            IDictionary<string, string> regionFeatures = new Dictionary<string, string>();
            // The queue builder refers to regions by index and uses 0 for program, verify and
            // blank check.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, regionFeatures, FpgaApiV04, Parameters, readCommand, writeCommand);
            MemoryRegions.Add(FlashCrc32);

            // Add flash operations - "pre"
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // The order of these three adds fixes their indexes. ConstructOperationQueue uses [0]
            // for the ID check, [1] for the register clear and [2] for factory mode, so reordering
            // or inserting here changes which operation runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25ClearStatusAndConfig(FpgaApiV04,Parameters));
            PreRegionOperations.Add(new AlgoMx25FactoryMode(FpgaApiV04, Parameters));

            //// Add flash operations - "post"
            PostRegionOperations.Add(new AlgoMx25StatusAndConfig(FpgaApiV04, Parameters));
            // Only the program flow queues EraseOperation, and only when the erase setting asks
            // for an erase.
            EraseOperation = new AlgoMx25Erase(FpgaApiV04, Parameters);            
        }

        /// <summary>
        ///     Collects the Information about the algorithm
        /// </summary>
        /// <returns>A string of the algorithm data</returns>
        public override string CollectDeviceInfo()
        {
            // Both info objects are default-constructed, so the JSON carries their default
            // contents together with the integer 1.
            var deviceInfo = new Mx25DriverInfo();
            var driverInfo = new Mx25DriverInfo();
            var device = new MX25Info<int, Mx25DriverInfo, Mx25DriverInfo>(1, deviceInfo, driverInfo);
            return JsonConvert.SerializeObject(device);
        }

        ////-------------------------------------------------------------------------------
        ///     
        /// <summary > 
        /// Construct an Operation Queue for a job
        /// The queue is created based on the type of flow we are dealing with, and checking
        /// for enabled areas of the device when applicable (not relevant when doing erase) 
        /// </summary>
        /// <param name="type">Type of flow for the job (Read, Program, Erase)</param>
        /// <param name="enabledRegions"></param>
        /// <returns>Operations in corrects order</returns>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var ops = new Queue<DriverOperation>();
            // The job enum is read as an integer. 0 means program then verify, and 1 means verify
            // only. Any other value still sets JobOperation to Verify but adds no program or
            // verify step.
            var job = Convert.ToInt32(JobProcessEnum);

            // PROGRAM OPERATION
            if (type == ExecutionFlowType.Program)
            {
                Parameters.JobOperation = job == 0 ? JobOperation.Program : JobOperation.Verify;

                // The ID check runs first in every program job, including verify-only jobs.
                ops.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                // The register clear and factory mode both change the device, so they are skipped
                // when the job only verifies.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    ops.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[1]));
                    if (FactoryMode)
                        ops.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[2]));
                }

                // Erase setting trace: 4 gives blank check, erase, blank check. 3 gives erase then
                // blank check. 2 gives blank check only. 1 gives erase only. Any other value adds
                // none of these.
                var bce = Convert.ToInt32(JobBceProcessEnum);
                if (bce == 4)
                    ops.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null,
                        new[] { 0 }));
                if (bce == 4 || bce == 3 || bce == 1)
                    ops.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                if (bce == 4 || bce == 3 || bce == 2)
                    ops.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null,
                        new[] { 0 }));

                // Program and verify are added only when region 0 is enabled. A null array, or one
                // without 0, leaves only the ID check, the register steps, the erase steps and the
                // final post operation.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (job)
                    {
                        case 0:
                            Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                            ops.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { 0 }));
                            ops.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                            break;
                        
                        case 1:
                            Console.WriteLine(" -->> Add Verify only to the Queue");
                            ops.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { 0 }));
                            break;
                    }
                }
            }
            // READ OPERATION
            else if (type == ExecutionFlowType.Read)
            {
                // A read job sets JobOperation to NoOp and queues only the ID check before reading
                // the given regions.
                Parameters.JobOperation = JobOperation.NoOp;
                Console.WriteLine($"  READ Operation: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
                ops.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                // Unlike the program flow, a read needs at least one region. A null or empty array
                // throws a validation error, and the queue is never returned.
                if (enabledRegions is { Length: > 0 })
                    ops.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.Validation, "ConstructOperationQueue has been called without a region enabled.");
            }

            // Any other flow type reaches this point with an empty queue, so its result holds only
            // this post operation. Every path that does not throw ends with it.
            Console.WriteLine($" ********** Add Operation to the Queue: {PostRegionOperations[0].Name} ");
            // Operation that always run the last after "write", "erase" or "read"
            ops.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PostRegionOperations[0]));
            return ops;
        }

        /// <summary>
        ///     Validation
        /// </summary>
        /// <param name="errors">Add to this if we find validation errors</param>
        /// <returns>True if validation passes</returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Validation is handed to the base helper over the pre and post operation lists, both
            // the primary lists and the second sets.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Builds OtpDataFlags from the ranges in region 1. Bit 1 (value 2) is set when a range
        /// starts below ldsoFirstHalfSize, and bit 0 (value 1) when it ends at or past it. With a
        /// boundary of 0x100, start 0xF0 and length 0x20 end at 0x10F, so both bits are set (3).
        /// Start 0x100 with length 0x10 sets only 1.
        /// </summary>
        public void CheckForOtpData(IList<MemoryRange> currentRange, long ldsoFirstHalfSize)
        {
            // Flags are reset first so the result reflects only the ranges passed in, and an empty
            // list leaves 0.
            OtpDataFlags = 0;
            foreach (var memoryRange in currentRange)
            {
                if (memoryRange.MemoryRegionIndex is 1)
                {
                    if (memoryRange.StartByteOffset < ldsoFirstHalfSize)
                        OtpDataFlags |= 2;
                    if (memoryRange.StartByteOffset + memoryRange.ByteLength - 1 >= ldsoFirstHalfSize)
                        OtpDataFlags |= 1;
                }
            }
            
            Logger.Info($" Info Row Flag = 0x{OtpDataFlags:X2}" +
                $" - UserFactoryBoundary: 0x{ldsoFirstHalfSize:X}");
        }
    
        /// <summary>
        /// Any range in region 1 of currentRange sets both flags (3). The boundary is not checked.
        /// </summary>
        public void CheckForOtpData4K(IList<MemoryRange> currentRange)
        {
            OtpDataFlags = 0;
            foreach (var memoryRange in currentRange)
            {
                if (memoryRange.MemoryRegionIndex is 1)
                {
                    // 3 sets both bits at once, the same value CheckForOtpData gives for a range
                    // that spans its boundary.
                    OtpDataFlags |= 3;
                }
            }

            Logger.Info($" OTP Flag = 0x{OtpDataFlags:X2} ");
        }
    
    }
}
