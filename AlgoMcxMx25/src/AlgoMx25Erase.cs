/*
 * Erases the user array with sector or block commands whose count and size are derived from
 * NumUserPages. The result is checked after each erase call, and the first failure throws an
 * Erasing error with the byte offset. Parts with 256 user pages or fewer use the 4K sector
 * command, and larger parts use the 64K block command in groups. AlgoMx25 queues this as
 * EraseOperation when the job's erase setting asks for it.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMcxMx25
{
    [Serializable]
    public class AlgoMx25Erase : IRun
    {
        private readonly AlgoFpgaApiv04 _apiV04;
        private readonly AlgoMx25AlgorithmSettings _parms;
        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Device Initialization, Read Device Configuration Information";

        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public AlgoMx25Erase(AlgoFpgaApiv04 apiV04, AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
        }

        private bool _enabled = true;

        public void Run()
        {
            if (_parms.NumUserPages <= 256)     // <1M bit density erase in 4K blocks
            {
                var opCodeErase = new SQspiCommandParameters("Erase Command - 4K", 0x20, 1, 1, 1, 3, 0, 0, 5, 6,
                    0xFFFFFFFE, 0x00, 0xFFFFFFFF);

                // The bound is NumUserPages/16 while the step is 16. With 256 pages the bound is
                // 16, so one pass runs at offset 0 and asks for 16 sectors of 4096 bytes. With 128
                // pages the bound is 8, and the single pass still asks for 16 sectors.
                for (uint eraseSector = 0; eraseSector < _parms.NumUserPages / 16; eraseSector += 16)
                {
                    var byteOffset = eraseSector * 4096;
                    _apiV04.EraseDevice(opCodeErase, 16, 4096, byteOffset, 4096, 8000);

                    var resultVerify = _apiV04.EndVerifyData(20000);
                    if (resultVerify.Fail)
                        throw new ViperException(ErrorCodes.Erasing, $" {resultVerify.ResponseString} at address 0x{byteOffset:X} - status 0x{resultVerify.ResponseValue:X8} ");
                }
            }
            else
            {
                uint divider = 16;
                // The group size passed to each erase call is 16 blocks, or NumUserPages/256
                // blocks for parts of 2048 pages or fewer (1024 pages gives 4, and 300 gives 1).
                if (_parms.NumUserPages <= 2048)
                    divider = (uint)(_parms.NumUserPages / 256);

                var opCode64KErase = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6,
                    0xFFFFFFFE, 0x00, 0xFFFFFFFF);

                // For 8192 pages the bound is 32 and the step 16, so two calls of 16 blocks run at
                // offsets 0 and 0x100000. For 2048 pages or fewer the step equals the bound, so a
                // single call covers the range.
                for (uint eraseSector = 0; eraseSector < _parms.NumUserPages / 256; eraseSector += divider)
                {
                    var byteOffset = eraseSector * 65536;
                    _apiV04.EraseDevice(opCode64KErase, divider, 65536, byteOffset, 65536, 8000);
                    var resultVerify = _apiV04.EndVerifyData(20000);
                    if (resultVerify.Fail)
                        throw new ViperException(ErrorCodes.Erasing, $" {resultVerify.ResponseString} at address 0x{byteOffset:X} ");
                }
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
