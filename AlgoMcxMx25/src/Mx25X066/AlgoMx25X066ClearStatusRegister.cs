/*
 * Writes a fixed value to the status register, reads the register back to confirm it, and then
 * issues a write-enable through the FPGA API. Run throws RegisterSettingsError on a failed write,
 * a failed read, or a read-back mismatch.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoMcxMx25.Mx25X066

{ 


    [Serializable]
    public class AlgoMx25X066ClearStatusRegister : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMx25AlgorithmSettings _parms;
        /// <summary>
        /// The value written to the status register and expected back; it is 0 unless the
        /// constructor is given another.
        /// </summary>
        private byte _statusRegClearValue;


        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;



        /// <summary>
        /// Enabled starts true, so the operation is active from construction.
        /// </summary>
        public AlgoMx25X066ClearStatusRegister(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms, byte statusRegClearValue = 0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
        }

        public bool Enabled { get; set; }

        public void Run()
        {

            SQspiCommandParameters writeSrCommand = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            // The single byte written is the clear value, and a failed response stops Run before
            // any read-back.
            spiApiResponse writeResponse = _api.WriteCmdFifoData(writeSrCommand, 0, new[] { _statusRegClearValue }, true, true);
            if (writeResponse.Fail)
            {
                throw new ViperException(ErrorCodes.RegisterSettingsError, $" Failed to write Status and Configuration Register - Status: {writeResponse.ResponseValue:X}  ");
            }

            var readSrCommand = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
            if (_api.ReadDataFifo(readSrCommand, 0x00, 1, 1, out var statusReg).Fail)
            {
                throw new ViperException(ErrorCodes.RegisterSettingsError, " Failed to read Status Register ");
            }
            Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", statusReg));
            // Only the bits in StatusRegisterMask are compared. With mask 0xBC and clear value 0,
            // a read of 0x02 masks to 0x00 and passes, while 0x04 masks to 0x04 and throws. The
            // message shows the unmasked byte.
            if (_statusRegClearValue != (statusReg[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.RegisterSettingsError,
                    $"Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X} - Actual:0x{statusReg[0]:X} ");
            }

            // Reached only when the write and the masked read-back both succeeded.
            _api.EnableWren2(0x1,0x41,0,0,0);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // No other validation needed for this operation.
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
}
