/*
 * Writes fixed status and configuration register bytes in one Write Registers command, then reads
 * each register back and throws if the first byte read differs from the value written. Both values
 * default to 0, and Init builds this operation with those defaults. It is queued only for program
 * jobs that actually program, after the ID check and before factory mode.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using ViperExceptions;
using DataIO.Logger;

namespace AlgoMcxMx25
{
    [Serializable]
    public class AlgoMx25ClearStatusAndConfig : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly StdSpiAlgorithmSettings _parms;
        private byte _statusRegClearValue;
        private byte _configRegClearValue;

        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// Enabled is set true here. The two clear values are both the bytes written and the bytes
        /// expected back.
        /// </summary>
        public AlgoMx25ClearStatusAndConfig(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, byte statusRegClearValue = 0, byte configRegClearValue = 0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
        }

        public bool Enabled { get; set; }

        public void Run()
        {
            // Write WREN first
            var cp = new SQspiCommandParameters("Write Registers", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);

            // clearing of Configuration Register as well as Status Register.
            var response = _api.WriteCmdFifoData(cp, 0, new byte[] { _statusRegClearValue, _configRegClearValue }, true, true);
            // A failed write stops before any readback, raising a Configuration error that carries
            // the response value and text.
            if (response.Fail)
                throw new ViperException(ErrorCodes.Configuration, $" Failed to write Status and Configuration Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

            // Read Status Register and verify content has been properly updated for Software protection configuration
            var opCode = new SQspiCommandParameters("Read Status Register", 0x5, 1, 0, 1, 0);
            if (_api.ReadDataFifo(opCode, 0, 1, 1, out var statusReg).Fail)
                throw new ViperException(ErrorCodes.Driver, "Fail to Read Status Register");

            Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", statusReg));
            // The whole byte is compared, so any single differing bit fails with a Verify error
            // that shows the expected and actual values.
            if (_statusRegClearValue != statusReg[0])
                throw new ViperException(ErrorCodes.Verify, $"Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X2} - Actual:0x{statusReg[0]:X2} ");

            // The configuration register is read only after the status check passes, so a status
            // mismatch means no configuration result is seen.
            opCode = new SQspiCommandParameters("Read Configuration Register", 0x15, 1, 0, 1, 0);
            if (_api.ReadDataFifo(opCode, 0, 1, 1, out var configReg).Fail)
                throw new ViperException(ErrorCodes.Driver, "Fail to Read Configuration Register");

            Logger.Info(_api.CreateStringFromBuffer("Configuration Register value from device: ", configReg));
            if (_configRegClearValue != configReg[0])
                throw new ViperException(ErrorCodes.Verify, $"Configuration Register - Bit:[7-0] - Expected:0x{_configRegClearValue:X2} - Actual:0x{configReg[0]:X2} ");
        }

        #region Unused Operation Methods

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;
        
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }

}
