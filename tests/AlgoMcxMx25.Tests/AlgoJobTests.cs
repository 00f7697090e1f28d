/*
 * Runs whole jobs against the simulated flash that Rig puts into a site, then checks both the
 * flash and the algorithm's buffers. Program jobs go through a shared helper that validates and
 * then sets the job and blank-check/erase settings before calling Execute. Read and verify-only
 * jobs call Execute directly. Each test starts from Rig.Start, so Init has already run and the
 * flash carries the algorithm's chip ID.
 */
using AlgoFoundation;
using AlgoMcxMx25.Mx25X066;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using ViperExceptions;
using Xunit;

namespace AlgoMcxMx25.Tests
{
    /// <summary>
    /// Jobs as the host runs them: Init, Validate, then Execute on a site holding a flash.
    /// </summary>
    public class AlgoJobTests
    {
        /// <summary>
        /// Job setting 0 is the full program flow. In the AlgoMx25 queue (see RuleTests), bce 1
        /// erases, 2 blank-checks, 3 does both, and 4 also blank-checks before the erase.
        /// </summary>
        private static void Program(BaseAlgo algo, DutSite site, int bce, params int[] regions)
        {
            var errors = new System.Collections.ObjectModel.Collection<DriverValidationError>();
            // A true result from Validate fails the test before the job runs.
            Assert.False(algo.Validate(ref errors));
            algo.JobProcessEnum = 0;
            algo.JobBceProcessEnum = bce;
            algo.Execute(ExecutionFlowType.Program, regions, site);
        }

        [Fact]
        public void Mx25ProgramJobWritesTheImageAndClearsTheRegisters()
        {
            var algo = new AlgoMx25();
            var site = Rig.Start(algo);
            // Zeroes 4 KiB of the flash so the job finds non-blank bytes to erase.
            Array.Clear(site.Flash.Memory, 0x100000, 0x1000);
            // Nonzero register values that the job is expected to leave at zero.
            site.Flash.Status = 0x3C;
            site.Flash.Configuration = 0x08;
            var image = Rig.Image(3000);
            image.CopyTo(algo.FlashCrc32.Data, 0);

            Program(algo, site, 3, 0);

            // The whole buffer must match the flash, not only the 3000 image bytes.
            Assert.Equal(algo.FlashCrc32.Data, site.Flash.Memory);
            Assert.Equal(image, site.Flash.Memory.Take(3000));
            Assert.Equal(0, site.Flash.Status);
            Assert.Equal(0, site.Flash.Configuration);
            Assert.True(site.Flash.FactoryMode);
            // Power must be off once the job ends.
            Assert.Equal(0f, site.Vcc);
        }

        [Fact]
        public void X06EProgramJobWritesTheOtpAndLocksIt()
        {
            var algo = new AlgoMx25X06E();
            var site = Rig.Start(algo);
            Array.Clear(site.Flash.Memory, 0xFFF00, 0x100);
            var otp = Rig.Image(64, 2);
            otp.CopyTo(algo.Otp.Data, 0);
            Rig.Image(100).CopyTo(algo.FlashCrc32.Data, 0);
            // A single 64-byte range in region 1, which Validate turns into OtpDataFlags.
            algo.MemoryRanges = new List<MemoryRange> { new MemoryRange { MemoryRegionIndex = 1, ByteLength = 64 } };
            ((AlgoMx25SecurityRegister)algo.PostRegionOperations[1]).SecurityReg = AlgoMx25SecurityRegister.SfValueSecurity.LdsoLockedDown0X02;

            // Region 0 is backed by FlashCrc32 and region 1 by Otp.
            Program(algo, site, 4, 0, 1);

            Assert.Equal(otp, site.Flash.Otp.Take(64));
            Assert.Equal(algo.FlashCrc32.Data, site.Flash.Memory);
            // The part must hold the lock value chosen on the security post-region operation and
            // must have left secured OTP mode.
            Assert.Equal(0x02, site.Flash.Security);
            Assert.False(site.Flash.InSecuredOtp);
        }

        [Fact]
        public void X066ProgramJobReportsTheUniqueId()
        {
            var algo = new AlgoMx25X066();
            var site = Rig.Start(algo);
            Rig.Image(256).CopyTo(algo.FlashCrc32.Data, 0);

            Program(algo, site, 1, 0);

            Assert.Equal(algo.FlashCrc32.Data, site.Flash.Memory);
            Assert.True(site.Flash.FactoryMode);
            // These are the 15 bytes Rig wrote at SFDP offset 0x70, as space-separated hex with a
            // trailing space.
            Assert.Contains("\"UniqueId\":\"30 31 32 33 34 35 36 37 38 39 3A 3B 3C 3D 3E \"", algo.CollectDeviceInfo());
        }

        [Fact]
        public void VerifyOnlyJobLeavesTheFlashAndReportsADifference()
        {
            var algo = new AlgoMx25();
            var site = Rig.Start(algo);
            Rig.Image(1024).CopyTo(algo.FlashCrc32.Data, 0);
            algo.FlashCrc32.Data.CopyTo(site.Flash.Memory, 0);
            // Setting 1 is verify-only, so nothing is written and factory mode stays off.
            algo.JobProcessEnum = 1;
            algo.Execute(ExecutionFlowType.Program, new[] { 0 }, site);
            Assert.Equal(algo.FlashCrc32.Data, site.Flash.Memory);
            Assert.False(site.Flash.FactoryMode);

            // Inverting the byte at 0x212 makes the next verify throw a message naming "0x213 to
            // 0x210". Power must still be off after the failure.
            site.Flash.Memory[0x212] ^= 0xFF;
            var e = Assert.Throws<ViperException>(() => algo.Execute(ExecutionFlowType.Program, new[] { 0 }, site));
            Assert.Contains("0x213 to 0x210", e.Message);
            Assert.Equal(0f, site.Vcc);
        }

        [Fact]
        public void X06EReadJobFillsTheRegionsAndTheRegisterSettings()
        {
            var algo = new AlgoMx25X06E();
            var site = Rig.Start(algo);
            Rig.Image(site.Flash.Memory.Length).CopyTo(site.Flash.Memory, 0);
            Rig.Image(512, 2).CopyTo(site.Flash.Otp, 0);
            site.Flash.Status = 0x0C;
            site.Flash.Configuration = 0x08;
            site.Flash.Security = 0x02;

            algo.Execute(ExecutionFlowType.Read, new[] { 0, 1 }, site);

            Assert.Equal(site.Flash.Memory, algo.FlashCrc32.Data);
            // Otp takes only the first 64 bytes of the part's larger OTP area.
            Assert.Equal(site.Flash.Otp.Take(64), algo.Otp.Data);
            var registers = (AlgoMx25StatusAndConfig)algo.PostRegionOperations[0];
            Assert.Equal(0x0C, registers.StatusReg);
            Assert.Equal(0x08, registers.ConfigurationReg);
            Assert.Equal(AlgoMx25SecurityRegister.SfValueSecurity.LdsoLockedDown0X02, ((AlgoMx25SecurityRegister)algo.PostRegionOperations[1]).SecurityReg);

            // With an OTP page size of 62, the region 1 read fails with OperationFailed, yet the
            // part must still have left secured OTP mode.
            algo.Parameters.OtpPageSize = 62;
            var e = Assert.Throws<ViperException>(() => algo.Execute(ExecutionFlowType.Read, new[] { 1 }, site));
            Assert.Equal(ErrorCodes.OperationFailed, e.Code);
            Assert.False(site.Flash.InSecuredOtp);
        }

        [Fact]
        public void ReadJobReadsTheFlashAndItsStatus()
        {
            var algo = new AlgoMx25X066();
            var site = Rig.Start(algo);
            Rig.Image(site.Flash.Memory.Length).CopyTo(site.Flash.Memory, 0);
            site.Flash.Status = 0x3C;

            algo.Execute(ExecutionFlowType.Read, new[] { 0 }, site);

            Assert.Equal(site.Flash.Memory, algo.FlashCrc32.Data);
            Assert.Equal(0x3C, ((AlgoMx25StatusAndConfig)algo.PostRegionOperations[0]).StatusReg);
        }

        [Theory]
        [InlineData(typeof(AlgoMx25), ErrorCodes.Validation)]
        [InlineData(typeof(AlgoMx25X06E), ErrorCodes.IncorrectConfigurationSuppliedToMethod)]
        [InlineData(typeof(AlgoMx25X066), ErrorCodes.IncorrectConfigurationSuppliedToMethod)]
        public void ReadJobNeedsARegion(Type type, ErrorCodes code)
        {
            var algo = (BaseAlgo)Activator.CreateInstance(type);
            var site = Rig.Start(algo);

            // An empty region list is refused. AlgoMx25 reports Validation, while the other two
            // types report IncorrectConfigurationSuppliedToMethod.
            var e = Assert.Throws<ViperException>(() => algo.Execute(ExecutionFlowType.Read, new int[0], site));
            Assert.Equal(code, e.Code);
        }
    }
}
