using System;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMcxMx25
{
    /// <summary>
    ///  Make sure OTP portion is not protected
    /// </summary>
    [Serializable]
    public class AlgoMx25CheckOtpProtection : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoMx25AlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Check OTP protection";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        /// <summary>
        ///     Always create a default constructor on the operation
        /// </summary>
        public AlgoMx25CheckOtpProtection(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public void Run()
        {
            // OtpDataFlags is filled in before this runs by CheckForOtpData or CheckForOtpData4K
            // on the owning algorithm.
            var otpDataFlags = _parms.Ref.OtpDataFlags;

            // Read Security Register 
            var opCode = new SQspiCommandParameters("Read Security Register", 0x2B, 1, 0, 1, 0);
            // A single byte is read; only bits 1-0 appear in the error message.
            var response = _api.ReadDataFifo(opCode, 0, 1, 1, out var responseBuffer);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Driver, "Fail to Read Security Register - " + response.ResponseString);

            byte mask = 0x02;
            // Two passes with the flags shifted left by one after each, so the mask 0x02 is
            // tested against flag bit 1 and then against flag bit 0.
            for (var i = 0; i < 2; i++)
            {
                // protected portion is already enabled 
                if (((otpDataFlags & mask) is not 0) && ((responseBuffer[0] & otpDataFlags) is not 0))
                    throw new ViperException(ErrorCodes.Verify, $"Security OTP portion is already protected - Programming enabled Security OTP: 0x{_parms.Ref.OtpDataFlags:X2} - SecurityRegister (Bit1-0):0x{responseBuffer[0] & (0x1 | 0x2):X2} ");
                
                otpDataFlags <<= 1;
            }            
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
