/*
 * Checks how the framework joins a site: which hardware control and FPGA API InitDut picks, and
 * how the continuity and empty-socket tests read the site's pins and flash. Continuity checks can
 * be narrowed through PinResourceFilter, whose entries are pin names with an optional "&option"
 * suffix. A last test only checks that the bitstream stream can be obtained.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using ViperExceptions;
using Xunit;

namespace AlgoMcxMx25.Tests
{
    public class FpgaApiFrameworkTests
    {
        /// <summary>
        /// Sets PinResourceFilter from its constructor so a test can choose which pins the
        /// continuity test looks at.
        /// </summary>
        private class FilteredFramework : FpgaApiFramework
        {
            public FilteredFramework(params string[] filter)
            {
                PinResourceFilter = filter;
            }
        }

        [Fact]
        public void InitDutMakesTheV04ApiOnTheSharedBoard()
        {
            var framework = new FpgaApiFramework();
            var site = new DutSite(3, null);
            var control = framework.ConstructHardwareControl(site);
            framework.InitDut(site, control, site, site);

            // The hardware control is the shared MainboardInterposer instance, and the DUT ID
            // comes from the site.
            Assert.Same(MainboardInterposer.Instance, control);
            Assert.IsType<AlgoFpgaApiv04>(framework.FpgaApi);
            Assert.Equal(3, framework.DutId);
        }

        [Fact]
        public void ContinuityTestChecksTheFilteredPins()
        {
            var framework = new FilteredFramework("EX1&SKIP", "EX9", "EX10", "EX99");
            var site = Rig.Site(framework, new SerialFlash(new byte[] { 0xC2 }, 16));
            // EX1 is open but its entry carries &SKIP, and EX11 is open but not in the filter, so
            // the check still passes.
            site.OpenPins.Add("EX1");
            site.OpenPins.Add("EX11");
            Assert.True(framework.DoContinuityTest());

            site.OpenPins.Add("EX9");
            // An open listed pin throws CONTINUITY_TEST_FAIL naming the DUT, the pin and its
            // signal. The message leaves out the skipped EX1, and the site's display is set to
            // Error.
            var e = Assert.Throws<ViperException>(() => framework.DoContinuityTest());
            Assert.Equal(ErrorCodes.CONTINUITY_TEST_FAIL, e.Code);
            Assert.Contains("DUT 1:EX9 - D0", e.Message);
            Assert.DoesNotContain("EX1 ", e.Message);
            Assert.Equal(DutState.Error, site.Display);
        }

        [Fact]
        public void ContinuityTestWithoutFilterChecksEveryPin()
        {
            var framework = new FpgaApiFramework();
            var site = Rig.Site(framework, new SerialFlash(new byte[] { 0xC2 }, 16));
            // With no filter EX18 is checked as well and is reported with its signal CLK.
            site.OpenPins.Add("EX18");

            var e = Assert.Throws<ViperException>(() => framework.DoContinuityTest());
            Assert.Contains("EX18 - CLK", e.Message);
        }

        [Fact]
        public void ContinuityTestRefusesAnUnknownOption()
        {
            // An unrecognised suffix such as PULLUP throws UNKNOWN_PIN with the whole entry in the
            // message.
            var framework = new FilteredFramework("EX9&PULLUP");
            Rig.Site(framework, new SerialFlash(new byte[] { 0xC2 }, 16));

            var e = Assert.Throws<ViperException>(() => framework.DoContinuityTest());
            Assert.Equal(ErrorCodes.UNKNOWN_PIN, e.Code);
            Assert.Contains("EX9&PULLUP", e.Message);
        }

        [Fact]
        public void EmptySocketTestSeesWhetherAFlashIsIn()
        {
            var framework = new FpgaApiFramework();
            // A null flash counts as an empty socket, while a site holding a flash makes the test
            // return false.
            Rig.Site(framework, null);
            Assert.True(framework.DoEmptySocketTest());

            Rig.Site(framework, new SerialFlash(new byte[] { 0xC2 }, 16));
            Assert.False(framework.DoEmptySocketTest());
        }

        [Fact]
        public void BitStreamIsEmbedded()
        {
            using var stream = new FpgaApiFramework().FpgaBitStream;
            Assert.NotNull(stream);
        }
    }
}
