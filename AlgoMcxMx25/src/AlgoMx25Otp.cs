/*
 * Defines a one-time-programmable memory region whose page size comes from the settings'
 * OtpPageSize, with blank state 0xFF and CRC verify off. Its write, read, verify and blank-check
 * operations all get the same API, settings and memPageOffset. Write uses writeCommand, and the
 * other three use readCommand.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMcxMx25
{
    public class AlgoMx25Otp : MemoryRegionV4
    {
        public AlgoMx25Otp(string name, long otpPages,
            IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            AlgoMx25AlgorithmSettings parameters,
            SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset = 0) :

            base(name: name, totalPages: otpPages, pageSize: parameters.OtpPageSize, pageOffset: 0, blankState: 0xFF,
                totalPagesAndSize: parameters.OtpPageSize, crcVerify: false, controlBits: 0, regionFeature: regionFeature)
        {
            Operations.Add(new OtpWriteOperation(api, parameters, writeCommand, memPageOffset));
            Operations.Add(new OtpReadOperation(api, parameters, readCommand, memPageOffset));
            Operations.Add(new OtpVerifyOperation(api, parameters, readCommand, memPageOffset));
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters, readCommand, memPageOffset));
        }
    }
}
