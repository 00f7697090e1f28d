// Stand-in for the programmer framework's algorithm description types (AlgoFoundation, AlgoBase):
// the enums and attributes an algorithm marks itself and its settings with.
namespace AlgoFoundation
{
    public enum DriverReleaseStatus { Dev, Released }

    public enum ManufacturerList { Macronix }

    /// <summary>
    /// Who may set a configurable value: the user, or the user and the device read-back.
    /// </summary>
    public enum ConfigurationAccess { ReadWrite, Both }

    /// <summary>
    /// The FPGA API version an algorithm is built for.
    /// </summary>
    public class AlgoVersioning
    {
        public AlgoVersioning(string apiVersion)
        {
            ApiVersion = apiVersion;
        }

        public string ApiVersion { get; }
    }

    /// <summary>
    /// Marks a value the host shows the user to set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string notes = null,
            AlgoBase.ConfigurationPresentation presentation = AlgoBase.ConfigurationPresentation.Default)
        {
            Name = name;
            Access = access;
            Notes = notes;
            Presentation = presentation;
        }

        public string Name { get; }
        public ConfigurationAccess Access { get; }
        public string Notes { get; }
        public AlgoBase.ConfigurationPresentation Presentation { get; }
    }

    /// <summary>
    /// Marks a property that holds one of the algorithm's memory regions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace AlgoBase
{
    /// <summary>
    /// How the host shows a configurable value.
    /// </summary>
    public enum ConfigurationPresentation { Default, HexDisplayByte }
}
