/*
 * Runs a single EnableWren2 call on the FPGA API with fixed argument bytes and marks itself as
 * modifying the device. AlgoMx25 queues it only for program jobs that actually program with its
 * FactoryMode flag on, right after the register clear.
 */
using System;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMcxMx25
{
    [Serializable]
    public class AlgoMx25FactoryMode : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoMx25AlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Factory Mode Enabled";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        ///     Always create a default constructor on the operation
        /// </summary>
        public AlgoMx25FactoryMode(IAlgoFpgaV04 api, AlgoMx25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // Enabled starts true. Whether this operation is queued at all is decided separately,
            // by AlgoMx25.FactoryMode.
            Enabled = true;
        }

        public bool Enabled { get; set; }

        public void Run()
        {
            _api.EnableWren2(0x01, 0x41, 0x00, 0x00, 0x00);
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
