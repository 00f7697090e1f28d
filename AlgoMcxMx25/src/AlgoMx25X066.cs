/*
 * Describes one serial NOR flash part in the MX25 algorithm family and turns a requested job into
 * an ordered queue of driver operations. The constructor fills in fixed device data: sizes, chip
 * ID bytes, timeouts, clock, pins and a driver ID derived from the version fields. Init then
 * builds one shared settings object and the operation objects that use it: a CRC32 flash region,
 * power up and down, three pre-region steps, one post-region step and an erase.
 * ConstructOperationQueue reads these lists by fixed index, so Init must run first and must keep
 * their order. CollectDeviceInfo serializes the unique ID held in the settings as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using AlgoApi;                      // This is where the main Algo API is.
using AlgoDioBase;                  // This is where the standard operations structures are.
using AlgoFoundation;               // This includes the base class of all DIO algos.
using ViperExceptions;              // This is where the structured DIO exceptions can be found.
using DataIO.Viper.DriverInterface.Driver;  // This is where the operations interface are defined.
using Newtonsoft.Json;

namespace AlgoMcxMx25
{

	public class AlgoMx25X066 : AlgoMx25
    {       
        public AlgoMx25X066()
        {         
            Name = "Macronix MX25 support";
            DriverFeature = "Main Memory and Status Register";
            Keywords = "Serial NOR Flash";

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            // These values must be set before the CalculateDriverId call below, which combines
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so changing any of them changes
            // DriverId.
            DeviceId = 0x8154;

            MemorySize = "4MBit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25V40066M1I02";
            DevicePackage = "SO8";
            AdapterListString = "130102";
            NumUserPages = 2048;
            BpBits = 4;
            // 0xBC is binary 1011 1100, which sets bit 7 and bits 5 to 2, the same status register
            // bits listed in FootNotes.
            StatusRegisterMask = 0xBC;
            IoVoltage = VoltageLevel.Vio_3v3;

            ChipId = new byte[] { 0xC2, 0x20, 0x13 };
            
           
            PartNamesString = "MX25V40066M1I02";

            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;      
            ClockSpeed = ClockFrequency.Spi8M;
                        
            FootNotes = 
            "Device Register Information:\r\n" +
            "Status Register:\r\n" + 
            "  Bit        Name                            Settings:    \r\n" +
            "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
            "  5-2        BP[3:0]                         See Protected Area table";

            PinResourceFilter = new string[]{"EX1&SKIP", "EX9", "EX10", "EX11", "EX18&SKIP"};

            AlgoVersioning = new AlgoVersioning("1.8.9.17", "spi_V04");
        }
            
        public override void Init()
        {
            // Turns the strings set in the constructor into lists, so those strings must be final
            // before Init is called.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast gives null instead of throwing when FpgaApi is not an AlgoFpgaApiv04,
            // and that value is passed to every operation built below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            SQspiCommandParameters readCommand = new SQspiCommandParameters("Fast Read", Convert.ToByte(0x3B), 1, 1, 2, 3, 0, 8);
            // This command set is passed as the last argument of the flash region below.
            SQspiCommandParameters eraseCommand = new SQspiCommandParameters("Page Programming", Convert.ToByte(0x02), 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // The object initializer copies the algo's properties into the settings after its
            // constructor runs, and this one instance is passed to every operation created in
            // Init.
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
                StatusRegisterMask = StatusRegisterMask              
            };

            // The region is given an empty parameter dictionary.
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            
            FlashCrc32 = new StdOperations.FlashOperationCrc32("Flash", NumUserPages, parameters, FpgaApiV04, Parameters, readCommand, eraseCommand);

            // This is the only region added, so it is region index 0, the index the queue builder
            // uses for blank check, program and verify.
            MemoryRegions.Add(FlashCrc32);

            PowerUp = new StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            // The order of these adds is load-bearing: ConstructOperationQueue treats index 0 as
            // the ID check, 1 as the status register clear and 2 as the unique ID read.
            PreRegionOperations.Add(new StdOperations.IdCheckOperation(FpgaApiV04, Parameters));    
            PreRegionOperations.Add(new StdOperations.ClearStatusRegister(FpgaApiV04, Parameters, 0));
            PreRegionOperations.Add(new AlgoMx25ReadUniqueId(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new StdOperations.StatusRegister(FpgaApiV04, Parameters, 0));

            EraseOperation = new AlgoMx25Erase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            // Builds the ID text from the Parameters.UniqueId buffer.
            UniqueId<string> id = new UniqueId<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));

            Features Features = new Features();

            // Packs the constant 1, the ID and an empty Features object for serialization.
            var sendData = new DeviceSpecific<int, UniqueId<string>, Features> (1, id, Features);

            return JsonConvert.SerializeObject(sendData);
        }

        /// <summary>
        /// Builds the steps for one job, using JobProcessEnum and JobBceProcessEnum for program
        /// flows and enabledRegions for both flows.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operations = new Queue<DriverOperation>();

            int jobProcessEnumValue = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.ProgramFlow)
            {
                // A JobProcessEnum of 0 means program, and any other value means verify.
                if (jobProcessEnumValue == 0)
                {
	                Parameters.JobOperation = JobOperation.Program;
                }
                else 
                {
                	Parameters.JobOperation = JobOperation.Verify;
                }

                // The ID check is added only if it is enabled, the status clear only when
                // programming, and the unique ID read every time.
                if (PreRegionOperations [0].Enabled) 
                {
                	operations.Enqueue (new DriverOperation (DriverOperationType.RunOperationOnceOnly, PreRegionOperations [0], null));
                }

                if (Parameters.JobOperation == JobOperation.Program) 
                {
                	operations.Enqueue (new DriverOperation (DriverOperationType.RunOperationOnceOnly, PreRegionOperations [1], null));
                }

                operations.Enqueue (new DriverOperation (DriverOperationType.RunOperationOnceOnly, PreRegionOperations [2], null));

                int jobBceProcessEnumValue = Convert.ToInt32(JobBceProcessEnum);
                
                // For example, a value of 4 adds the repeat step, erase and blank check, 3 adds
                // erase and blank check, 1 adds erase only, 2 adds blank check only, and any other
                // value adds none of them.
                if (jobBceProcessEnumValue == 4)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperationRepeatedlyUntilPass, null, new int[1] { 0 }));
                }

                if (jobBceProcessEnumValue == 4 || jobBceProcessEnumValue == 3 || jobBceProcessEnumValue == 1)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunEraseOperation, EraseOperation, null));
                }

                if (jobBceProcessEnumValue == 4 || jobBceProcessEnumValue == 3 || jobBceProcessEnumValue == 2)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunMemoryRegionBlankCheck, null, new int[1] { 0 }));
                }

                // Program and verify are queued only when region 0 is listed. A JobProcessEnum of
                // 2 sets JobOperation to Verify above, but it matches no case here, so nothing is
                // added.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (jobProcessEnumValue)
                    {
                        case 0:
                            Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                            operations.Enqueue(new DriverOperation(DriverOperationType.RunMemoryRegionProgram, null, new int[1] { 0 }));
                            operations.Enqueue(new DriverOperation(DriverOperationType.RunMemoryRegionVerify, null, new int[1] { 0 }));
                            break;
                        case 1:
                            Console.WriteLine(" -->> Add Verify only to the Queue");
                            operations.Enqueue(new DriverOperation(DriverOperationType.RunMemoryRegionVerify, null, new int[1] { 0 }));
                            break;
                    }
                }
            }

            else if (type == ExecutionFlowType.ReadFlow)
            {
                // Unlike the program flow, the read flow queues the ID check without checking
                // whether it is enabled.
                Parameters.JobOperation = JobOperation.Read;
                Console.WriteLine("  READ Operation: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperationOnceOnly, PreRegionOperations[0], null));

                // The read covers every region passed in. A null or empty array throws, so no
                // queue is returned.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunMemoryRegionRead, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidStateMachine, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // The status register step is added last for every flow type. For any type other than
            // program or read, it is the only entry in the queue.
            Console.WriteLine(" ********** Add Operation to the Queue: {0} ", PostRegionOperations[0].Name);
            operations.Enqueue(new DriverOperation(DriverOperationType.RunOperationOnceOnly, PostRegionOperations[0], null));

            return operations;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Validation is passed to the base helper with both sets of pre-region and post-region
            // lists.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

}
