/*
 * Checks the rules that decide what a job does: which steps the operation queue holds for each job
 * and blank-check/erase setting, how register values are validated, and how OTP flags follow from
 * the ranges given. The remaining tests run one job or the erase step on Rig's simulated flash to
 * show the effects of a wrong ID, a locked OTP and the part's size.
 */
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoMcxMx25.Mx25X066;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using ViperExceptions;
using Xunit;

namespace AlgoMcxMx25.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Job 1 builds the verify-only queue. For job 0, the bce setting adds Erase (1),
        /// BlankCheck (2), both (3), or also a blank check before the erase (4). X06E adds OTP
        /// protection and security register steps, and X066 replaces factory mode with a device
        /// initialization step.
        /// </summary>
        [Theory]
        [InlineData(typeof(AlgoMx25), 0, 1, "ID Check,Clear Device Register,Factory Mode Enabled,Erase,Program 0,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25), 0, 2, "ID Check,Clear Device Register,Factory Mode Enabled,BlankCheck 0,Program 0,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25), 0, 3, "ID Check,Clear Device Register,Factory Mode Enabled,Erase,BlankCheck 0,Program 0,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25), 0, 4, "ID Check,Clear Device Register,Factory Mode Enabled,BlankCheckBeforeErase 0,Erase,BlankCheck 0,Program 0,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25), 1, 0, "ID Check,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25X06E), 0, 4, "ID Check,Check OTP protection,Clear Device Register,BlankCheck 1,BlankCheckBeforeErase 0,Erase,BlankCheck 0,Program 0 1,Verify 0 1,Device Register Setup,Security Register Setup")]
        [InlineData(typeof(AlgoMx25X06E), 1, 0, "ID Check,Verify 0 1,Device Register Setup,Security Register Setup")]
        [InlineData(typeof(AlgoMx25X066), 0, 3, "ID Check,Clear Device Register,Device Initialization, Read Device Configuration Information,Erase,BlankCheck 0,Program 0,Verify 0,Device Register Setup")]
        [InlineData(typeof(AlgoMx25X066), 1, 0, "ID Check,Device Initialization, Read Device Configuration Information,Verify 0,Device Register Setup")]
        public void ProgramQueueFollowsTheJobSettings(Type type, int job, int bce, string expected)
        {
            // The cast needs each listed type to derive from AlgoMx25.
            var algo = (AlgoMx25)Activator.CreateInstance(type);
            Rig.Start(algo);
            algo.JobProcessEnum = job;
            algo.JobBceProcessEnum = bce;

            // Both regions are offered, but only the X06E steps name region 1.
            var queue = algo.ConstructOperationQueue(ExecutionFlowType.Program, new[] { 0, 1 });

            // Operation steps appear by name, erase by its type alone, and any other step as its
            // type and region list, such as "Program 0 1".
            var steps = queue.Select(s => s.Type switch
            {
                DriverOperationType.DriverOperation => s.Operation.Name,
                DriverOperationType.Erase => "Erase",
                _ => $"{s.Type} {string.Join(" ", s.Regions)}"
            });
            Assert.Equal(expected, string.Join(",", steps));
        }

        [Fact]
        public void WrongDeviceIdStopsTheJob()
        {
            var algo = new AlgoMx25();
            var site = Rig.Start(algo, new byte[] { 0xC2, 0x20, 0x16 });
            // Zeroing the start of the flash shows afterwards that nothing was erased or written
            // once the ID check failed.
            Array.Clear(site.Flash.Memory, 0, 16);

            var e = Assert.Throws<ViperException>(() => algo.Execute(ExecutionFlowType.Program, new[] { 0 }, site));

            Assert.Equal(ErrorCodes.DeviceInitialization, e.Code);
            Assert.Contains("C2 20 16", e.Message);
            Assert.Equal(0, site.Flash.Memory[0]);
            Assert.Equal(0f, site.Vcc);
        }

        [Fact]
        public void StatusAndConfigValidateRefusesUnusableAndClearedBits()
        {
            var settings = new AlgoMx25AlgorithmSettings(null) { StatusRegisterMask = 0xBC, ConfigurationRegisterMask = 0x08 };
            var registers = new AlgoMx25StatusAndConfig(null, settings, 0x04) { StatusReg = 0x0C, ConfigurationReg = 0x08 };
            var errors = new Collection<DriverValidationError>();
            // Status 0x0C stays inside mask 0xBC and keeps the programmed bit 0x04, and
            // configuration 0x08 stays inside 0x08. So Validate returns false and stores 0x0C in
            // the settings.
            Assert.False(registers.Validate(errors));
            Assert.Equal(0x0C, settings.StatusRegisterValue);

            // 0x44 sets 0x40, which lies outside 0xBC, giving one error. Next, 0x08 drops bit 0x04
            // and configuration 0x10 lies outside 0x08, adding two more errors to the same
            // collection.
            registers.StatusReg = 0x44;
            Assert.True(registers.Validate(errors));
            registers.StatusReg = 0x08;
            registers.ConfigurationReg = 0x10;
            Assert.True(registers.Validate(errors));
            // The third " - " part of each message names the broken rule, in the order the checks
            // added them.
            Assert.Equal(new[] { "Usable bit Mask:0xBC", "Already programmed bits:0x04", "Usable bit Mask:0x08" },
                errors.Select(e => e.Message.Split(" - ")[2].Trim()));
        }

        [Fact]
        public void X06EValidateFlagsOtpData()
        {
            var algo = new AlgoMx25X06E();
            Rig.Start(algo);
            var errors = new Collection<DriverValidationError>();
            algo.MemoryRanges = new List<MemoryRange> { new MemoryRange { MemoryRegionIndex = 0, ByteLength = 16 } };
            algo.Validate(ref errors);
            // A region 0 range alone leaves the flags at 0, while an 8-byte region 1 range at
            // offset 8 sets them to 3.
            Assert.Equal(0, algo.OtpDataFlags);

            algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 1, StartByteOffset = 8, ByteLength = 8 });
            algo.Validate(ref errors);
            Assert.Equal(3, algo.OtpDataFlags);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(1)]
        public void LockedOtpIsNotProgrammed(int otpDataFlags)
        {
            var algo = new AlgoMx25X06E();
            var site = Rig.Start(algo);
            // Security 0x02 on the part makes the job stop with a Verify error before the flash is
            // touched.
            site.Flash.Security = 0x02;
            Array.Clear(site.Flash.Memory, 0, 16);
            algo.OtpDataFlags = otpDataFlags;

            var e = Assert.Throws<ViperException>(() => algo.Execute(ExecutionFlowType.Program, new[] { 0, 1 }, site));

            Assert.Equal(ErrorCodes.Verify, e.Code);
            Assert.Contains("already protected", e.Message);
            Assert.Equal(0, site.Flash.Memory[0]);
        }

        [Fact]
        public void CheckForOtpDataFlagsEachHalf()
        {
            var algo = new AlgoMx25();
            MemoryRange Range(int region, long start, long length) => new MemoryRange { MemoryRegionIndex = region, StartByteOffset = start, ByteLength = length };

            // With a 0x200 split, a region 1 range from 0x1F0 to 0x20F crosses it and gives 3. A
            // range only below 0x200 gives 2, one only above gives 1, and region 0 ranges are
            // ignored. Each call replaces the flags.
            algo.CheckForOtpData(new[] { Range(1, 0x1F0, 0x20) }, 0x200);
            Assert.Equal(3, algo.OtpDataFlags);
            algo.CheckForOtpData(new[] { Range(1, 0, 0x200), Range(0, 0x200, 0x10) }, 0x200);
            Assert.Equal(2, algo.OtpDataFlags);
            algo.CheckForOtpData(new[] { Range(1, 0x200, 0x10) }, 0x200);
            Assert.Equal(1, algo.OtpDataFlags);

            algo.MemoryRanges = new List<MemoryRange>();
            // The 4K check follows the ranges passed in, not MemoryRanges. A region 1 range gives
            // 3, while a region 0 range gives 0 even with a region 1 range in MemoryRanges.
            algo.CheckForOtpData4K(new[] { Range(1, 0x800, 0x10) });
            Assert.Equal(3, algo.OtpDataFlags);
            algo.MemoryRanges.Add(Range(1, 0, 0x10));
            algo.CheckForOtpData4K(new[] { Range(0, 0, 0x10) });
            Assert.Equal(0, algo.OtpDataFlags);
        }

        [Theory]
        [InlineData(256)]
        [InlineData(2048)]
        public void EraseCoversThePart(long pages)
        {
            // The flash has 0x10000 spare bytes beyond the pages, taking 256 bytes per page.
            var flash = new SerialFlash(new byte[] { 0xC2 }, (int)(pages * 256) + 0x10000);
            Array.Clear(flash.Memory);
            var api = Rig.Api(flash, out _);

            new AlgoMx25Erase(api, new AlgoMx25AlgorithmSettings(null) { NumUserPages = pages }).Run();

            // Exactly pages * 256 bytes are 0xFF after the erase, and the spare bytes stay zero.
            Assert.All(flash.Memory.Take((int)pages * 256), b => Assert.Equal(0xFF, b));
            Assert.All(flash.Memory.Skip((int)pages * 256), b => Assert.Equal(0, b));
        }
    }
}
