/*
 * Describes the 4 Mbit MX25V40066 part, which has a single flash region and a status register but
 * no OTP. Init builds the shared settings and three pre-region operations: ID check,
 * status-register clear and unique-ID read. ConstructOperationQueue arranges them by position with
 * erase, program, verify or read steps and one post-region operation. Unlike the MX25V8006E
 * driver, this one reads the unique ID into Parameters during every queue, and CollectDeviceInfo
 * serializes that ID, so device info only has content after a queue containing that read has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoMcxMx25.Mx25X066
{
    public class AlgoMx25X066 : AlgoMx25
    {
        /// <summary>
        /// AlgoMx25X066 Class Constructor
        /// </summary>

        public AlgoMx25X066()
        {
            // The Name is combined with the Company Name exposed by AlgoBase to become the title of the form.
            Name = "Macronix MX25 support";
            DriverFeature = "Main Memory and Status Register";
            Keywords = "Serial NOR Flash";

            AlgoTypeVersion = 1;
            Version = 1;
            // AlgoFlavor is one of the inputs to CalculateDriverId below, together with DeviceId,
            // Version and AlgoTypeVersion.
            AlgoFlavor = 1;
            ReleaseStatus = DriverReleaseStatus.Released;

            DeviceId = 0x66C1;
            MemorySize = "4MBit";
            Manufacturer = ManufacturerList.Macronix;
            DeviceMenuName = "MX25V40066M2I02";
            DevicePackage = "SO8";



            AdapterListString = "130104,330104";
            NumUserPages = 2048;
            // Copied into Parameters, where AlgoMx25X066ClearStatusRegister masks the read-back
            // status byte with it before comparing.
            StatusRegisterMask = 0xBC;

            IoVoltage = VoltageLevel.V33;
            ChipId = new byte[] { 0xC2, 0x20, 0x13 };
            PartNamesString = "MX25V40066M2I02";
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz25;
            FootNotes =
                @"Device Register Information:
Status Register:
  Bit        Name                            Settings:    
   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled
  5-2        BP[3:0]                         See Protected Area table";
            // Note this is the resource NAME, not the PIN name - there is one resource for each pin plus the SKIP resource
            PinResourceFilter =
                new[]
                {
                    "EX1&SKIP", "EX9", "EX10", "EX11", "EX18&SKIP"
                };

            // The same "spi_V04" versioning string as the MX25V8006E driver.
            AlgoVersioning = new AlgoVersioning("spi_V04");
                
        }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            
            // Reference itself is of type AlgoMx25 (two references one general and another one specific to V04 fpga api).
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            
            var readCommand = new SQspiCommandParameters("Fast Read", 0x3B, 1, 1, 2, 3, 0, 8);
            
            var progCommand = new SQspiCommandParameters("Page Programming", 0x02, 0x1, 1, 1, 3, 0x0, 0x0, 5, 6, 0xFC, 0x0, 0xFF);

            // No OTP, configuration or security masks are set, because this part has only the
            // status register to handle.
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

            var fieldParams = new Dictionary<string, string>();

            // This uses the overload that takes one read command, with an empty parameter
            // dictionary, so no MaxSubRangeSize is supplied.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, fieldParams, FpgaApiV04, Parameters, readCommand, progCommand);
            MemoryRegions.Add(FlashCrc32);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);

            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);


            // The queue code uses these by position: 0 ID check, 1 status-register clear (clear
            // value defaults to 0), 2 unique-ID read.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25X066ClearStatusRegister(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25ReadUniqueId(FpgaApiV04, Parameters));

            // Only PostRegionOperations[0] is queued, so any operation added after this one would
            // never run.
            PostRegionOperations.Add(new AlgoMx25StatusAndConfig(FpgaApiV04, Parameters));

            EraseOperation = new AlgoMx25Erase(FpgaApiV04, Parameters);

            
            
        }

        public override string CollectDeviceInfo()
        {
            // Parameters.UniqueId is only filled by AlgoMx25ReadUniqueId during a queue run;
            // before that, this formats whatever the settings hold.
            var uniqueId = new Mx25X066UniqueId<string>(FpgaApi.CreateStringFromBuffer("",Parameters.UniqueId));
            var driverInfo = new Mx25DriverInfo();

            return JsonConvert.SerializeObject(new MX25Info<int, Mx25X066UniqueId<string>,Mx25DriverInfo>(1, uniqueId, driverInfo));
        }

        /// <summary>
        /// Construct the Operation Queue that is run by the Execute Method.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="enabledRegions"></param>
        /// <returns></returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationList = new Queue<DriverOperation>();
            var processType = Convert.ToInt32(JobProcessEnum);
            //Program Operation
            if (type == ExecutionFlowType.Program)
            {
                    
                // For example, processType 0 gives Program, 1 gives Verify, and any other value
                // also gives Verify but queues no program or verify step below.
                Parameters.JobOperation = processType == 0
                    ? JobOperation.Program
                    : JobOperation.Verify;
                if (PreRegionOperations[0].Enabled)
                {
                    operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                }

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // The status-register clear is only queued for real programming, never for
                    // verify-only jobs.
                    operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[1]));
                }
                                // The unique-ID read is queued for every program job, enabled or
                                // not, whatever processType is.
                                operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[2]));
                    var dioJobType = Convert.ToInt32(JobBceProcessEnum);
                                // Unlike the MX25V8006E driver, these erase and blank-check steps
                                // are not gated on enabledRegions. They follow dioJobType alone: 4
                                // gives blank check, erase, blank check; 3 gives erase and blank
                                // check; 1 gives erase; 2 gives blank check.
                                if (dioJobType == 4)
                                {
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, new int[1])); //state before Erase
                                }

                                if (dioJobType == 4 || dioJobType == 3 || dioJobType == 1)
                                {
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                                }

                                if (dioJobType == 4 || dioJobType == 3 || dioJobType == 2)
                                {
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[1]));
                                }

                        // Program and Verify always target region 0 (new int[1] holds a single 0),
                        // not the caller's array. The array only has to contain 0 for these steps
                        // to be added.
                        if (enabledRegions != null && enabledRegions.Contains(0))
                        {
                            switch(processType)
                            {
                                case 0:
                                    Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[1]));
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1]));
                                    break;
                                case 1:
                                    Console.WriteLine(" -->> Add Verify only to the Queue");
                                    operationList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1]));
                                    break;
                            }
                        }
            }
            else if (type == ExecutionFlowType.Read)
            {
                Parameters.JobOperation = JobOperation.EngineerRead;

                Console.WriteLine($"  READ Operation: Add Operation to the Queue: {PreRegionOperations[0].Name} ");
                operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                // Read jobs queue the ID check and unique-ID read by position, ignoring Enabled,
                // before the region check can throw.
                operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[2]));
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationList.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // A read with a null or empty region list throws after JobOperation has
                    // already been changed.
                    throw new ViperException(ErrorCodes.IncorrectConfigurationSuppliedToMethod,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
                
                
            }
            

            Console.WriteLine(
                $" ********** Add Operation to the Queue: {PostRegionOperations[0].Name} ");

            // This line runs for every type, so even an unrecognized flow returns a queue holding
            // this single operation.
            operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PostRegionOperations[0]));
            return operationList;
        }

        /// <summary>
        /// Return true if there are any validation errors.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The return value is true when any listed operation reports a validation error.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
