// Stand-in for the programmer framework's driver interface (DataIO.Viper.DriverInterface.Driver):
// the operation, region and queue types an algorithm implements and the host runs.
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// The flows the host runs a job in.
    /// </summary>
    public enum ExecutionFlowType { Program, Read }

    /// <summary>
    /// The steps of a job queue: a driver operation, the erase, and the region steps.
    /// </summary>
    public enum DriverOperationType { DriverOperation, Erase, BlankCheckBeforeErase, BlankCheck, Program, Verify, Read }

    /// <summary>
    /// A validation finding, shown to the user before a job starts.
    /// </summary>
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    /// <summary>
    /// Anything the host runs for an algorithm.
    /// </summary>
    public interface IOperation
    {
        string Name { get; }
    }

    /// <summary>
    /// An operation that runs as a whole, such as a register setup.
    /// </summary>
    public interface IRun : IOperation
    {
        bool Enabled { get; set; }
        void Run();

        /// <summary>
        /// Returns true when it added errors.
        /// </summary>
        bool Validate(Collection<DriverValidationError> errors);
    }

    /// <summary>
    /// A memory region as its operations see it.
    /// </summary>
    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// A run of slices of a region and the host buffer that holds them.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    /// <summary>
    /// A region operation that takes the host's data: program, or compare.
    /// </summary>
    public interface IConsumeData : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    /// <summary>
    /// A compare operation, ended with the ranges' checksums.
    /// </summary>
    public interface IConsumeDataV3 : IConsumeData
    {
        void EndRange(int[] rangeCrcs);
    }

    /// <summary>
    /// A compare against one pattern repeated over the region, as a blank check is.
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }
    }

    /// <summary>
    /// A region operation that fills the host's buffer from the device.
    /// </summary>
    public interface IProduceData : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice slice);
        void EndRange();
    }

    /// <summary>
    /// A range of a region that the user's data covers.
    /// </summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
    }

    /// <summary>
    /// One step of a job queue: an operation to run, or a region step over the listed regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    /// <summary>
    /// Builds the queue of steps for a job.
    /// </summary>
    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>
    /// A memory region with its operations and the host buffer of its whole size, filled with the
    /// blank state until the user's data is loaded.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        /// <summary>
        /// pageOffset, totalPagesAndSize, crcVerify, controlBits and regionFeature are taken as the
        /// host takes them; nothing here reads them.
        /// </summary>
        public MemoryRegionV4(string name, long totalPages, long pageSize, long pageOffset, byte blankState,
            long totalPagesAndSize, bool crcVerify, int controlBits, IDictionary<string, string> regionFeature)
        {
            Name = name;
            TotalPages = totalPages;
            PageSize = pageSize;
            Data = new byte[totalPages * pageSize];
            Array.Fill(Data, blankState);
        }

        public string Name { get; }
        public long TotalPages { get; }
        public long PageSize { get; }
        public long SliceSizeBytes => PageSize;
        public byte[] Data { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }
}
