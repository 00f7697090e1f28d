namespace AlgoMcxMx25
{
    /// <summary>
    /// The device information CollectDeviceInfo returns as JSON: its format version, what was read
    /// from the device and what the driver reports.
    /// </summary>
    public class MX25Info<T1, T2, T3>
    {
        public MX25Info(T1 version, T2 deviceInfo, T3 driverInfo)
        {
            Version = version;
            DeviceInfo = deviceInfo;
            DriverInfo = driverInfo;
        }

        public T1 Version { get; }
        public T2 DeviceInfo { get; }
        public T3 DriverInfo { get; }
    }

    /// <summary>
    /// The unique ID read from the device.
    /// </summary>
    public class Mx25X066UniqueId<T>
    {
        public Mx25X066UniqueId(T uniqueId)
        {
            UniqueId = uniqueId;
        }

        public T UniqueId { get; }
    }

    /// <summary>
    /// Driver information; nothing beyond the device data is reported yet.
    /// </summary>
    public class Mx25DriverInfo
    {
    }
}
