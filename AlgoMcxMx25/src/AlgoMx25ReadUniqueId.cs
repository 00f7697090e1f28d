/*
 * Reads the device's unique ID through the V04 FPGA API as a queued driver operation and stores
 * the bytes in the shared algorithm settings as Parameters.UniqueId.
 * AlgoMx25X066.CollectDeviceInfo later formats that same array, so this Run has to finish before
 * device info is collected. All the other IRun members return fixed values.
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

namespace AlgoMcxMx25
{

    [Serializable]
    internal class AlgoMx25ReadUniqueId : IRun
    {
        private AlgoFpgaApiv04 _apiV04;
        private AlgoMx25AlgorithmSettings _parms ;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => false;

        public bool Enabled {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Device Initialization, Read Device Configuration Information";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// Backing field for Enabled. It starts true, so the operation counts as enabled unless a
        /// caller sets it false.
        /// </summary>
        private bool _enabled = true;
        

        public AlgoMx25ReadUniqueId(AlgoFpgaApiv04 apiV04, AlgoMx25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
            
        }

        public void Run()
        {
            var readUidCommand = new SQspiCommandParameters("Read UID", 0x5A, 0x1, 0x1, 0x1, 0x3, 0x0, 0x8);
            byte[] data;

            // A failed read throws, and so does a reply of any length other than the 15 requested.
            // As a result, _parms.UniqueId is only ever assigned a 15-byte array. When either
            // check throws, it keeps whatever value it had before.
            if (_apiV04.ReadDataFifo(readUidCommand, 0x70, 1, 15, out data).Fail)
            {
                throw new ViperException(ErrorCodes.DeviceInitialization, "Device Unique ID Error !!! ");
            }

            if (data.Length != 15)
            {
                throw new ViperException(ErrorCodes.DeviceInitialization,
                    $"Device Unique ID Error - unexpected unique ID length from device - {data.Length} !!! ");
            }
            _parms.UniqueId = data;
        }

        /// <summary>
        /// Returning false reports that there are no validation errors.
        /// </summary>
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
