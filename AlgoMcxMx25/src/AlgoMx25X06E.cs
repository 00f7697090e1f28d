/*
 * Describes the 8 Mbit MX25V8006E part. The constructor fills in identity, timing, pin and
 * footnote data. Init then builds the shared settings object and two memory regions (main flash
 * and the secured OTP page), plus the pre- and post-region operations that all share one FPGA API
 * reference. ConstructOperationQueue turns the job settings into an ordered queue of those
 * operations, and Validate flags OTP data before delegating. Init must run before the queue is
 * built, because the queue code reads operations by their position in the lists Init fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoMcxMx25
{
    public class AlgoMx25X06E : AlgoMx25
    {
        /// <summary>
        /// AlgoMx25X06E Class Constructor
        /// </summary>

        public AlgoMx25X06E()
        {
            // The Name is combined with the Company Name exposed by AlgoBase to become the title of the form.
            Name = "Macronix MX25 support";
            DriverFeature = "Main and OTP Memory, Register Support: Status and Security";
            Keywords = "Serial NOR Flash";

            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Manufacturer = ManufacturerList.Macronix;
            ReleaseStatus = DriverReleaseStatus.Released;

            DeviceId = 0x861E;
            MemorySize = "8MBit";
            DeviceMenuName = "MX25V8006EM1I-13G";


            PartNamesString = "MX25V8006EM1I-13G";
            DevicePackage = "SO8";
            AdapterListString = "130102,330102";
            NumUserPages = 4096;
            OtpPageSize = 64;
            NumOtpPages = 1;

            // This mask is reused in two places: it picks the footnote text below, and it is
            // passed to Parameters as StatusRegisterMask.
            StatusRegisterMask = 0x9C;

            IoVoltage = VoltageLevel.V33;
            ChipId = new byte[] { 0xC2, 0x20, 0x14 };
            // This call must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are set,
            // because it reads them.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz25;
            FootNotes =   @"Device Register Information:";

            // With the mask set to 0x9C above, the second branch is the one taken, and the
            // footnote lists BP[2:0] on bits 4-2.
            if ( StatusRegisterMask == 0x8C )
            {
                FootNotes +=
                    @"
Status Register:
  Bit        Name                            Settings:    
   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled
  3-2        BP[1:0]                         See Protected Area table";
            }
            else if ( StatusRegisterMask == 0x9C )
            {
                FootNotes +=
                    @"
Status Register:
  Bit        Name                            Settings:    
   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled
  4-2        BP[2:0]                         See Protected Area table";
            }
            else
            {
                FootNotes +=
                    @"
Status Register:
  Bit        Name                            Settings:    
   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled
  5-2        BP[3:0]                         See Protected Area table";
            }

            // This text is appended after whichever status-register block was chosen, so the
            // security register note always follows it.
            FootNotes += @"

Security Register:
  Bit        Name                            Settings:    
   1         LDSO (Lock Down Security OTP)   0: Disabled (Default), 1: Enabled";





            // Note this is the resource NAME, not the PIN name - there is one resource for each pin plus the SKIP resource
            PinResourceFilter = 
                new[]
                {
                    "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP"
                };
            AlgoVersioning = new AlgoVersioning("spi_V04");
                
        }

        /// <summary>
        /// The attribute names this property's memory region "Secured OTP", the same name given to
        /// the AlgoMx25Otp instance in Init.
        /// </summary>
        [MemoryRegion("Secured OTP")] public AlgoMx25Otp Otp { get; set; }
        /// <summary>
        /// Set to 1 in the constructor and passed to the OTP region as its page count.
        /// </summary>
        public long NumOtpPages { get; set; }
        public long OtpPageSize { get; set; }


        public override void Init()
        {
            // The adapter and part-name lists are parsed here, not in the constructor, so they
            // follow whatever strings are set at the time Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            
            // Reference itself is of type AlgoMx25 (two references one general and another one specific to V04 fpga api).
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var readCommand = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            
            var progCommand = new SQspiCommandParameters("Page Programming", 0x02, 0x1, 1, 1, 3, 0x0, 0x0, 5, 6, 0xFC, 0x0, 0xFF);

            // One settings object is shared by every region and operation created below, so values
            // written later (such as JobOperation) are seen by all of them. The configuration and
            // security register masks are fixed here rather than copied from properties.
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
                OtpPageSize = OtpPageSize,
                StatusRegisterMask = StatusRegisterMask,
                ConfigurationRegisterMask = 0x08,
                SecurityRegisterMask = 0x2
            };




            var fieldParams = new Dictionary<string, string>();

            //max_subrange_size equals 4194304 2^22 bytes
            fieldParams.Add("MaxSubRangeSize", "4194304");

            // The flash region receives readCommand in two argument positions, plus a subrange
            // limit taken from fieldParams.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, fieldParams, FpgaApiV04, Parameters, readCommand, readCommand, progCommand);
            // Flash is added before the Secured OTP region. ConstructOperationQueue and Validate
            // treat region indexes 0 and 1 differently.
            MemoryRegions.Add(FlashCrc32);


            var otpFieldParams = new Dictionary<string, string>();

            // The OTP region gets an empty parameter dictionary and shares the same read and
            // program commands as flash.
            Otp = new AlgoMx25Otp("Secured OTP", NumOtpPages, otpFieldParams, FpgaApiV04, Parameters, readCommand, progCommand);
            MemoryRegions.Add(Otp);



            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);

            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);


            // ConstructOperationQueue picks these operations by position (0 ID check, 1 OTP
            // protection check, 2 clear status and config), so reordering the Add calls changes
            // which operation each queued step runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25ClearStatusAndConfig(FpgaApiV04, Parameters));
            

            // Every post-region operation added here is appended to the end of each queue
            // ConstructOperationQueue builds.
            PostRegionOperations.Add(new AlgoMx25StatusAndConfig(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMx25SecurityRegister(FpgaApiV04, Parameters));


            // Used by the Erase step that ConstructOperationQueue adds for region 0.
            EraseOperation = new AlgoMx25Erase(FpgaApiV04, Parameters);

            
        }

        public override string CollectDeviceInfo()
        {

            var deviceInfo = new Mx25DriverInfo();
            var driverInfo = new Mx25DriverInfo();

            // Both info objects are new and empty, so the JSON holds only the version number 1 and
            // default field values.
            return JsonConvert.SerializeObject(new MX25Info<int, Mx25DriverInfo, Mx25DriverInfo>(1, deviceInfo, driverInfo));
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
            // A processType of 0 means program then verify, and 1 means verify only. Any other
            // value sets JobOperation to Verify but queues neither step.
            var processType = Convert.ToInt32(JobProcessEnum);
            
            //Program Operation
            if (type == ExecutionFlowType.Program)
            {
                
                Parameters.JobOperation = processType == 0
                        ? JobOperation.Program
                        : JobOperation.Verify;
                var dioJobType = Convert.ToInt32(JobBceProcessEnum);

                // In the program flow the ID check is queued only when enabled. The read flow
                // below queues it without checking.
                if (PreRegionOperations[0].Enabled)
                {
                    operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                }

                // The OTP protection check and the status/config clear are only queued for a real
                // program job, never for verify-only.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[1]));
                    operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[2]));
                }

                // Region 1 gets a blank check only when programming (processType 0). Verify-only
                // jobs skip it.
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    if ( processType == 0 )
                        operationList.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { 1 }));
                }

                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // The erase steps depend on region 0 being enabled, but not on processType, so
                    // they are also queued for verify-only jobs. For example, dioJobType 4 queues
                    // blank check, erase, then blank check; 3 queues erase then blank check; 1
                    // queues erase only; 2 queues blank check only; any other value queues none.
                    if (dioJobType == 4)
                    {
                        // new int[1] is a one-element array holding 0, so these steps target
                        // region 0.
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
                }
                // Program and Verify receive the caller's full enabledRegions array, so both flash
                // and OTP are handled when both are enabled.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch(processType)
                    {
                        case 0:
                            operationList.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case 1:
                            operationList.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Read)
            {
                Parameters.JobOperation = JobOperation.EngineerRead;
                // Read jobs always queue the ID check first. JobOperation is set before the region
                // check below, so it is changed even if that check throws.
                operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, PreRegionOperations[0]));
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationList.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // Throwing here means a read with a null or empty region list produces no
                    // queue at all.
                    throw new ViperException(ErrorCodes.IncorrectConfigurationSuppliedToMethod,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
                
                
            }

            // This loop runs for both flows and for any other type value; for another type, the
            // queue holds only these post-region operations.
            foreach (var item in PostRegionOperations)
            {
                operationList.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, item));
            }

            return operationList;
        }

        /// <summary>
        /// Return true if there are any validation errors.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The flag is reset on every call, then set to 0x3 if at least one memory range
            // targets region 1, so removing OTP ranges clears it on the next validation.
            OtpDataFlags = 0; //otp_info_flags
            foreach (var item in MemoryRanges)
            {
                if (item.MemoryRegionIndex == 1) 
                {
                    OtpDataFlags |= 0x3; //Validates OTP User Data Present
                } 
            }
            BaseAlgo.Logger.Info($" Info Row Flag = 0x{OtpDataFlags :X2} ");
            // The return value is true when any operation reports a validation error.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
