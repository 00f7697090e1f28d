using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.Fpga;

namespace AlgoMcxMx25.Tests
{
    /// <summary>
    /// Puts a flash into a site and joins the site to the code as the host does.
    /// </summary>
    internal static class Rig
    {
        public static readonly byte[] UniqueId = Enumerable.Range(0x30, 15).Select(i => (byte)i).ToArray();

        public static DutSite Site(FpgaApiFramework framework, SerialFlash flash)
        {
            var site = new DutSite(1, flash);
            framework.InitDut(site, framework.ConstructHardwareControl(site), site, site);
            return site;
        }

        public static AlgoFpgaApiv04 Api(SerialFlash flash, out DutSite site)
        {
            var framework = new FpgaApiFramework();
            site = Site(framework, flash);
            return (AlgoFpgaApiv04)framework.FpgaApi;
        }

        /// <summary>
        /// A blank flash of the algorithm's ID and size, with a unique ID in its SFDP table, in a
        /// site the initialised algorithm runs on.
        /// </summary>
        public static DutSite Start(BaseAlgo algo, byte[] chipId = null)
        {
            var flash = new SerialFlash(chipId ?? algo.ChipId, (int)(algo.NumUserPages * algo.PageSize));
            UniqueId.CopyTo(flash.Sfdp, 0x70);
            var site = Site(algo, flash);
            algo.Init();
            return site;
        }

        public static byte[] Image(int length, int seed = 1)
        {
            var image = new byte[length];
            new Random(seed).NextBytes(image);
            return image;
        }
    }
}
