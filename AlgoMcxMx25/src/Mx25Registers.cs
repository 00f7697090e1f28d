/*
 * Two register setup steps whose Run acts on the job operation in the shared settings: Program
 * writes the configured values and then reads them back, Verify only reads back and compares, and
 * EngineerRead copies the device values into the configurable properties. AlgoMx25SecurityRegister
 * handles one lock bit of the security register, compared through a mask. AlgoMx25StatusAndConfig
 * writes the status and configuration bytes in one command, compares them whole on read-back, and
 * checks them in Validate against masks from the settings and against bits given as already
 * programmed. Any other job operation does nothing.
 */
namespace AlgoMcxMx25
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    using AlgoBase;
    using AlgoFoundation;
    using AlgoApi;

    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;

    using ViperExceptions;


    /// <summary>
    /// Security register step: Program can only set the lock bit, never clear it, and both Program
    /// and Verify fail unless the device bit matches SecurityReg.
    /// </summary>
    [Serializable]
    public class AlgoMx25SecurityRegister : IRun
    {
        /// <summary>
        /// The single bit compared by VerifySecurityRegister and read back by EngineerRead; all
        /// other bits of the register are ignored.
        /// </summary>
        private byte _securityRegMask = 0x0002;
        /// <summary>
        /// Opcodes for the write and read commands built in Run and VerifySecurityRegister.
        /// </summary>
        byte _writeSecRegisterCommand = 0x2F;
        byte _readSecRegisterCommand = 0x2B;

        /// <summary>
        /// Values match _securityRegMask, so casting SecurityReg to byte and masking it yields 0 or
        /// the mask bit directly.
        /// </summary>
        public enum SfValueSecurity : int
        {
            [Description("0x0: not lockdown (default) ")]
            LdsoNotLockdown0X00 = 0x00,

            [Description("0x2: lockdown (can not program/erase OTP)")]
            LdsoLockedDown0X02 = 0x02,
        }

        private IAlgoFpgaV04 _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoMx25AlgorithmSettings _parms;

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public string Name
        {
            get
            {
                return "Security Register Setup";
            }
        }


        /// <summary>
        /// Lock down Security OTP (Bit: 2) 
        /// </summary>
        [Configurable("Lock down Security OTP (Bit: 2)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Default)]
        public SfValueSecurity SecurityReg
        {
            get;
            set;
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get; set; }

        public AlgoMx25SecurityRegister(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Starts unlocked, so a Program run sends no write unless the user selects the locked
            // value.
            SecurityReg = SfValueSecurity.LdsoNotLockdown0X00;

        }

        /// <summary>
        /// The switch has no default, so any other job operation leaves the device and SecurityReg
        /// unchanged.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // When unlocked is selected no write is sent, and the following verify then
                    // requires the device bit to already be clear.
                    if (SecurityReg == SfValueSecurity.LdsoLockedDown0X02)
                    {
                        var command = new SQspiCommandParameters(
                            "Write Security Register",
                            _writeSecRegisterCommand,
                            1,
                            0,
                            0,
                            0,
                            0,
                            0,
                            5,
                            6,
                            0xFFFFFFFE,
                            0,
                            0xFFFFFFFF);

                        // The write command carries no data bytes; unlike the OTP enter/exit
                        // commands, the fourth argument is true.
                        var result = _api.WriteCmdFifoData(command, 0, new byte[] { }, true, true);

                        if (result.Fail)
                            throw new ViperException(ErrorCodes.OperationFailed,
                                $" Failed to write Security Register - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");
                    }
                    // Reads back after the optional write, so a lock that did not take effect
                    // fails the Program run.
                    VerifySecurityRegister();
                    break;

                case JobOperation.Verify:
                    VerifySecurityRegister();
                    break;

                // Reads one byte and maps its lock bit onto SecurityReg, so the configurable value
                // shows the device state after an engineer read.
                case JobOperation.EngineerRead:
                    var readParms = new SQspiCommandParameters(
                     "Read Security Register",
                     _readSecRegisterCommand,
                     1,
                     0,
                     1,
                     0,
                     0,
                     0);

                    byte[] dataReadSecRegister;
                    if (_api.ReadDataFifo(readParms, 0x0, 1, 1, out dataReadSecRegister).Fail)
                        throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Security Register");
                    Logger.Info(_api.CreateStringFromBuffer("Read - Security Register: ", dataReadSecRegister));

                    // With a device byte of 0x03, 0x03 & 0x02 equals the mask, so SecurityReg
                    // becomes LdsoLockedDown0X02; with 0x01 it becomes LdsoNotLockdown0X00.
                    SecurityReg = ((dataReadSecRegister[0] & _securityRegMask) == _securityRegMask)
                        ? SfValueSecurity.LdsoLockedDown0X02
                        : SfValueSecurity.LdsoNotLockdown0X00;
                    break;
            }
        }

        /// <summary>
        /// Reads the register and compares only the masked bit against SecurityReg, throwing
        /// OperationNotSupported on a mismatch.
        /// </summary>
        private void VerifySecurityRegister()
        {

            var readParms = new SQspiCommandParameters(
                 "Read Security Register",
                 _readSecRegisterCommand,
                 1,
                 0,
                 1,
                 0,
                 0,
                 0);

            byte[] dataReadSecRegister;
            if (_api.ReadDataFifo(readParms, 0x0, 1, 1, out dataReadSecRegister).Fail)
                throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Security Register");

            Logger.Info(_api.CreateStringFromBuffer("Security Register value from device: ", dataReadSecRegister));

            // Expected LdsoLockedDown0X02 against a device byte of 0x03 gives 2 == 2 and passes;
            // against 0x01 it gives 2 != 0 and throws, although the message prints the full bytes.
            if (((byte)SecurityReg & _securityRegMask) != (dataReadSecRegister[0] & _securityRegMask))
            {
                throw new ViperException(ErrorCodes.OperationNotSupported,
                    $"Fail to Verify Security Register - Bit:[7-0] - Expected:0x{(byte)SecurityReg:X2} - Actual:0x{dataReadSecRegister[0]:X2} ");
            }
        }


        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
    /// Status and configuration register step whose configured bytes are checked in Validate,
    /// written as a pair on Program and compared byte for byte on read-back.
    /// </summary>
    [Serializable]
    public class AlgoMx25StatusAndConfig : IRun
    {
        /// <summary>
        /// Bits treated as already programmed; Validate rejects values that clear any of them.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;
        private IAlgoFpgaV04 _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoMx25AlgorithmSettings _parms;

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public string Name
        {
            get
            {
                return "Device Register Setup";
            }
        }


        /// <summary>
        /// Status Register (Bit: 7-0)
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexDisplayByte)]
        public byte StatusReg
        {
            get;
            set;
        }


        /// <summary>
        /// Configuration Register (Bit: 7-0)
        /// </summary>
        [Configurable("Configuration Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexDisplayByte)]
        public byte ConfigurationReg
        {
            get;
            set;
        }


        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Both the user values and the stored defaults start from the same arguments, so with the
        /// 0x00 defaults the already-programmed checks in Validate can never fail.
        /// </summary>
        public AlgoMx25StatusAndConfig(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings algoParameter, byte defaultStatusReg = 0x00, byte defaultConfigReg = 0x00)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;

            StatusReg = defaultStatusReg;
            _statusRegisterDefault = defaultStatusReg;

            ConfigurationReg = defaultConfigReg;
            _configRegisterDefault = defaultConfigReg;

        }

        /// <summary>
        /// The switch has no default, so job operations other than the three below do nothing here.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    SQspiCommandParameters command;

                    command = new SQspiCommandParameters(
                       "Write Registers",
                       0x01,
                       1,
                       0,
                       1,
                       0,
                       0,
                       0,
                       5,
                       6,
                       0xFFFFFFFE,
                       0,
                       0xFFFFFFFF);

                    // Status byte goes first and configuration byte second, in a single command.
                    var result = this._api.WriteCmdFifoData(command, 0, new[] { StatusReg, ConfigurationReg }, true, true);
                    if (result.Fail)
                        throw new ViperException(ErrorCodes.OperationFailed, $" Failed to write Status and Configuration Register - Status:0x{result.ResponseValue:X8} - {result.ResponseString}  ");

                    // Reads both registers back so a write the device did not accept fails this
                    // step.
                    VerifyRegister();
                    break;

                case JobOperation.Verify:

                    VerifyRegister();
                    break;

                // Copies each register's device value into its configurable property, status first
                // and then configuration.
                case JobOperation.EngineerRead:

                    command = new SQspiCommandParameters(
                      "Read Status Register",
                      0x05,
                      1,
                      0,
                      1,
                      0,
                      0,
                      0);

                    byte[] dataReadStatus;
                    if (_api.ReadDataFifo(command, 0x0, 1, 1, out dataReadStatus).Fail)
                        throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Status Register");
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", dataReadStatus));
                    // Only the first byte of the read buffer is used, here and in the other
                    // register reads.
                    StatusReg = dataReadStatus[0];


                    command = new SQspiCommandParameters(
                    "Read Configuration Register",
                    0x15,
                    1,
                    0,
                    1,
                    0,
                    0,
                    0);

                    byte[] dataRead;
                    if (_api.ReadDataFifo(command, 0x0, 1, 1, out dataRead).Fail)
                        throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Configuration Register");
                    Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", dataRead));
                    ConfigurationReg = dataRead[0];
                    break;
            }
        }

        /// <summary>
        /// Reads status then configuration and compares each to its full configured byte, so a
        /// status mismatch throws before the configuration register is read.
        /// </summary>
        private void VerifyRegister()
        {

            var command = new SQspiCommandParameters(
                    "Read Status Register",
                    0x05,
                    1,
                    0,
                    1,
                    0,
                    0,
                    0);

            byte[] dataReadStatus;
            if (_api.ReadDataFifo(command, 0x0, 1, 1, out dataReadStatus).Fail)
                throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Status Register");
            
            Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", dataReadStatus));

            if (StatusReg != dataReadStatus[0])
            {
                throw new ViperException(ErrorCodes.OperationNotSupported,
                    $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X2} - Actual:0x{dataReadStatus[0]:X2} ");
            }


            command = new SQspiCommandParameters(
                  "Read Configuration Register",
                  0x15,
                  1,
                  0,
                  1,
                  0,
                  0,
                  0);

            byte[] dataRead;
            if (_api.ReadDataFifo(command, 0x0, 1, 1, out dataRead).Fail)
                throw new ViperException(ErrorCodes.OperationAborted, "Fail to Read Configuration Register");
            
            Logger.Info(_api.CreateStringFromBuffer("Configuration Register value from device: ", dataRead));

            if (ConfigurationReg != dataRead[0])
            {
                throw new ViperException(ErrorCodes.OperationNotSupported,
                    $"Configuration Register - Bit:[7-0] - Expected:0x{ConfigurationReg:X2} - Actual:0x{dataRead[0]:X2} ");
            }
        }


        /// <summary>
        /// Collects every rule violation instead of stopping at the first one, and returns true
        /// when at least one error was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var hasError = false;

            // OR-ing with the mask changes the mask only if the value has a bit outside it; mask
            // 0x3C with value 0x40 gives 0x7C, which differs, so an error is added.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                hasError = true;
            }

            // Every default bit must remain set: default 0x04 with value 0x00 gives 0x00 != 0x04
            // and an error, while value 0x0C passes.
            if ((StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
                hasError = true;
            }

            // Same usable-bit test as for the status register, reported under error number 201
            // instead of 200.
            if ((ConfigurationReg | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(201, $"Invalid value in Configuration Register - Value:0x{ConfigurationReg:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
                hasError = true;
            }

            // This already-programmed check reports number 200, the same as the status register
            // checks.
            if ((ConfigurationReg & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register - Value:0x{ConfigurationReg:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
                hasError = true;
            }

            // Copied into the shared settings whether or not any check failed.
            _parms.StatusRegisterValue = StatusReg;

            return hasError;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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

}
