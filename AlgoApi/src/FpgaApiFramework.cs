using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using AlgoFoundation;
using System.IO;
using ViperExceptions;

namespace AlgoApi
{
    /// <summary>
    /// Adapter between the programmer framework and the FPGA algorithm API; Control and Dut stay
    /// null until InitDut runs, so the tests below need it called first.
    /// </summary>
    public class FpgaApiFramework : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        protected IHardwareControl Control;
        protected IDut Dut;

        public int DutId { get; set; }

        /// <summary>
        /// Reads the embedded bitstream on each access and returns a new stream, so the caller owns
        /// and disposes it; null if the resource name is not in this assembly.
        /// </summary>
        public Stream FpgaBitStream { get { return Assembly.GetExecutingAssembly().GetManifestResourceStream("qSpiApi.system.bit"); } }

        /// <summary>
        /// List of Pin strings that tells which pins and options to use for continuity test
        ///
        /// If no entries, will use the full list of pins from HW
        /// 
        /// If no '&' in the filter string then the pin is tested when the HW has it, otherwise it is left out
        /// 
        /// If the filter string contains '&', then whatever after the '&' is an option for that pin.
        /// e.g. "EX17&SKIP" just means that pin "EX17" is skipped in the continuity test
        /// any other option raises a pin not found error
        /// </summary>
        public string[] PinResourceFilter { get; protected set; }

        /// <summary>
        /// The Fpga Api
        /// </summary>
        public IAlgoApi FpgaApi { get; set; }

        /// <summary>
        /// Implemented for the VICON (orca) upgrade
        /// </summary>
        /// <param name="controlHardware">Calling code to decide which control hardware is being used.</param>
        /// <returns>a single instance of hardware</returns>
        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
			//
			// get a single instance
			//
			var retval = MainboardInterposer.Instance;
			//
			// presume we need a new API to binge with the new hardware instance
			// we're going to get a new dutHardware instance in InitDut so set this to null
			//
			FpgaApi = null;

			// The interposer is a shared single instance, so every caller gets the same control
			// object.
			return retval;
        }

        /// <summary>
        /// Load and Setup DUT Registers
        /// </summary>
        public void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            Console.WriteLine(" Setting up DUT registers for DUT# {0} ", dut.Id);
            // Reuses an existing API across InitDut calls; only ConstructHardwareControl clears
            // it, forcing a rebuild with the new dutHardware.
            if (FpgaApi == null)
            {
                // API is not allowed to be used if ConstructHardwareControl is used because
                // the dutHardware is accessible on InitDut only.
                FpgaApi = new AlgoFpgaApiv04(dutHardware, control, dut, dutData);
            }

            DutId = dut.Id;
            Control = control;
            Dut = dut;
        }

        /// <summary>
        /// Doing continuity test on DUT socket
        /// </summary>
        public virtual bool DoContinuityTest()
        {
            List<IPinResource> dutPinResources;
            // Null and empty filters are treated the same: every pin the hardware reports is
            // tested.
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                // No filters are applied, so use the full list of pins.
                dutPinResources = Control.PinResources;
            }
            else
            {
                dutPinResources = new List<IPinResource>();

                foreach (var pinFilter in PinResourceFilter)
                {
                    // Only the text before the first '&' is a pin name; "EX17&SKIP" splits to
                    // ["EX17", "SKIP"].
                    var split = pinFilter.Split('&');
                    //
                    //need to process options in the split list
                    //
                    if (split.Length > 1)
                    {
                        // Contains, not equality, so any option text holding SKIP (such as
                        // "NOSKIP") still counts as skip.
                        if (split[1].Contains("SKIP"))
                        {
                            Console.WriteLine("   Skip pin: '{0}' for continuity test ", split[0]);
                        }
                        else
                        {
                            // Reports the whole filter entry, option included, even though the pin
                            // name itself may exist.
                            throw new ViperException(ErrorCodes.UNKNOWN_PIN, string.Format("Pin '{0}' not found", pinFilter));
                        }
                    }
                    else
                    {
                        // A plain name the hardware lacks is dropped without error, so a filter of
                        // only unknown names yields an empty list to check.
                        if (Control.PinResources.Any(x => x.PinName == split[0]))
                        {
                            // A duplicate name in the filter adds the same pin again.
                            dutPinResources.Add(Control.PinResources.Find(x => x.PinName == split[0]));
                        }
                    }
                }
            }
            //
            // Execute test, return the offending pins's names.
            //
            var pinOffenders = Control.DutContinuityCheck(Dut, dutPinResources);
            // Any failing pin sets the DUT display to Error and throws, so the method returns
            // only when every checked pin passed.
            if (pinOffenders.Count > 0)
            {
                var message = new StringBuilder();
                Control.SetDutDisplay(Dut, DutState.Error);

                message.AppendLine(string.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));
                foreach (var offender in pinOffenders)
                {
                    message.AppendLine(string.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(offender.PinName)));
                }
                throw new ViperException(ErrorCodes.CONTINUITY_TEST_FAIL, message.ToString());
            }

            // Reaching here means every checked pin passed.
            return true;
        }

        /// <summary>
        /// Doing empty socket test
        /// </summary>
        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }

        /// <summary>
        /// Adds the signal role to the socket pin names it knows; any other name comes back
        /// unchanged.
        /// </summary>
        private string GetRealPinName(string inPin)
        {
            var realName = inPin;
            switch (inPin)
            {
                case "EX1": realName = "EX1 - CS1"; break;
                case "EX2": realName = "EX2 - CS2"; break;
                case "EX9": realName = "EX9 - D0"; break;
                case "EX10": realName = "EX10 - D1"; break;
                case "EX11": realName = "EX11 - D2"; break;
                case "EX12": realName = "EX12 - D3"; break;
                case "EX13": realName = "EX13 - D4"; break;
                case "EX14": realName = "EX14 - D5"; break;
                case "EX15": realName = "EX15 - D6"; break;
                case "EX16": realName = "EX16 - D7"; break;
                case "EX17": realName = "EX17 - RST"; break;
                case "EX18": realName = "EX18 - CLK"; break;
            }
            return realName;
        }

    }
}
