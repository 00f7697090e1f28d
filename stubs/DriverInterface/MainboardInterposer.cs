// Stand-in for the programmer's main board (AlgoFoundation.MainboardInterposer): socket pins
// EX1..EX18, continuity and empty-socket checks, display and power, each acting on a DutSite.
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoFoundation
{
    public class MainboardInterposer : IHardwareControl
    {
        private MainboardInterposer()
        {
            PinResources = Enumerable.Range(1, 18).Select(i => (IPinResource)new Pin("EX" + i)).ToList();
        }

        /// <summary>
        /// The one board every algorithm shares.
        /// </summary>
        public static MainboardInterposer Instance { get; } = new MainboardInterposer();

        public List<IPinResource> PinResources { get; }

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins)
        {
            return pins.Where(p => ((DutSite)dut).OpenPins.Contains(p.PinName)).ToList();
        }

        public void SetDutDisplay(IDut dut, DutState state)
        {
            ((DutSite)dut).Display = state;
        }

        public bool IsDutEmpty(IDut dut)
        {
            return ((DutSite)dut).Flash == null;
        }

        public void VccPowerUp(IDut dut, float voltage)
        {
            ((DutSite)dut).Vcc = voltage;
        }

        public void VioPowerUp(IDut dut, float voltage)
        {
            ((DutSite)dut).Vio = voltage;
        }

        public void VccPowerDown(IDut dut)
        {
            ((DutSite)dut).Vcc = 0;
        }

        public void VioPowerDown(IDut dut)
        {
            ((DutSite)dut).Vio = 0;
        }

        /// <summary>
        /// A socket pin; EX1 is the flash's chip select.
        /// </summary>
        private class Pin : IPinResource
        {
            public Pin(string name)
            {
                PinName = name;
            }

            public string PinName { get; }

            public void SetPin(IDut dut, IHardwareControl control, bool value)
            {
                if (PinName == "EX1")
                {
                    ((DutSite)dut).SetChipSelect(value);
                }
            }
        }
    }
}
