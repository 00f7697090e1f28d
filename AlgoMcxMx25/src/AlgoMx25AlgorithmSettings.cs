using AlgoDioBase;

namespace AlgoMcxMx25
{
    /// <summary>
    /// These are the settings which the user is allowed to configure.
    /// </summary>
    public class AlgoMx25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        /// <summary>
        /// Back reference to the owning algorithm, used to read job state such as OtpDataFlags.
        /// </summary>
        public AlgoMx25 Ref;

        /// <summary>
        ///     Configuration Array and Control Register: bit mask 
        /// </summary>
        public byte ConfigurationRegisterMask { get; set; }
 
         /// <summary>
        ///     Configuration Register 2 -  bit mask
        /// </summary>
        public byte ConfigurationRegister2Mask { get; set; }

        /// <summary>
        ///     Security Register  bit mask
        /// </summary>
        public byte SecurityRegisterMask { get; set; }

        /// <summary>
        ///     Status Register 4 bytes -  bit mask
        /// </summary>
        public byte[] StatusRegisterMask4 { get; set; }

         /// <summary>
        ///     Status Register: require bit value
        /// </summary>
        public byte StatusRegisterValue { get; set; }

        /// <summary>
        ///     Configuration Array Lock Register: bit mask 
        /// </summary>
        public byte LockRegisterMask { get; set; }

        /// <summary>
        ///     Support for Wren2 Command
        /// </summary>
        public bool Wren2CommandEnabled { get; set; }

        /// <summary>
        ///     Fast Boot Register: bit mask 
        /// </summary>
        public byte[] FastBootRegisterMask {get;set;}

        /// <summary>
        ///     Flag to support secure OTP 
        /// </summary>
        public bool SecurityAreaErasable { get; set; }
        
        /// <summary>
        /// Every mask and flag starts at zero or false and the fast boot mask starts empty, so each
        /// check stays off until a caller sets it.
        /// </summary>
        public AlgoMx25AlgorithmSettings(AlgoMx25 classRef)
        {
            Ref = classRef;
            // This resets the inherited status mask; AlgoMx25.Init then sets it again in its
            // object initializer.
            StatusRegisterMask = 0x00;
            ConfigurationRegisterMask = 0x00;
            ConfigurationRegister2Mask = 0x00;
            SecurityRegisterMask = 0x00;
            StatusRegisterValue = 0x00;
            Wren2CommandEnabled = false;
            // An empty array rather than null, so code that reads it can take its length safely.
            FastBootRegisterMask = new byte[0] ;
            LockRegisterMask = 0x00;
            SecurityAreaErasable = false;
        }
    }
}
