namespace AlgoApi
{
    public enum DataXferMode { Sdr = 0, Ddr = 1 }
    /// <summary>
    /// Values equal the number of data lines, so they can be used directly as a lane count.
    /// </summary>
    public enum DataBusWidth { Bit1 = 1, Bit2 = 2, Bit4 = 4, Bit8 = 8 };
    /// <summary>
    /// Only Off has a fixed value; the rest count up from 1 in listed order, so inserting an entry
    /// shifts every later speed.
    /// </summary>
    public enum ClockFrequency { Off = 0, Khz48, Mhz1, Mhz2, Mhz4, Mhz6, Mhz8, Mhz12, Mhz25, Mhz50 }
    /// <summary>
    /// Values are volts times 100, e.g. V3pt30 = 330 means 3.30 V.
    /// </summary>
    public enum Vcc_Vio_voltageLevel { V1pt70 = 170, V1pt80 = 180, V3pt30 = 330, V3pt40 = 340, V3pt45 = 345, V3pt50 = 350, V3pt55 = 355, V3pt60 = 360 }
    /// <summary>
    /// 5 mV... steps of 0.05 V from 3.60 V down to 1.65 V, stored as volts times 100.
    /// </summary>
    public enum VoltageLevel
    {
        V360 = 360,
        V355 = 355,
        V350 = 350,
        V345 = 345,
        V340 = 340,
        V335 = 335,
        V33 = 330,
        V325 = 325,
        V320 = 320,
        V315 = 315,
        V310 = 310,
        V305 = 305,
        V300 = 300,
        V295 = 295,
        V290 = 290,
        V285 = 285,
        V280 = 280,
        V275 = 275,
        V270 = 270,
        V265 = 265,
        V260 = 260,
        V255 = 255,
        V250 = 250,
        V245 = 245,
        V240 = 240,
        V235 = 235,
        V230 = 230,
        V225 = 225,
        V220 = 220,
        V215 = 215,
        V210 = 210,
        V205 = 205,
        V200 = 200,
        V195 = 195,
        V190 = 190,
        V185 = 185,
        V18 = 180,
        V175 = 175,
        V170 = 170,
        V165 = 165
    }

    /// <summary>
    /// Job options control how registers will be loaded and verified
    /// IgnoreRegisterSetting means that The programmed settings in the registers and OTP fuses settings
    /// will be used, except timeout setting[s]
    /// RegisterProgAndVerity is default - first program register settings and fuses and verify them,
    /// This is a short register setting verification
    /// </summary>
    public enum JobOperation
    {
        /// <summary>
        /// Options sit in the upper nibble (0x10 to 0x30); the job kinds sit in the low nibble.
        /// </summary>
        DefaultReadLfmSelection = 0x00,
        Program = 0x01,
        Verify = 0x02,
        EngineerRead = 0x03,
        NoOp = 0x04,
        IgnoreRegisterSettings = 0x10,
        RegisterProgAndVerify = 0x20,
        RegisterVerifyOnly = 0x30
    }


    /// <summary>
    /// Zero is the only success value; any other status is a failure.
    /// </summary>
    public enum spiApiResponseStatus
    {
        Success = 0,
        Timeout = 1,
        BadCmdEcho = 2,
        CrcError = 3
    }
}
