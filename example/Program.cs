// The start: a short host doing the programmer framework's part for one algorithm on the stand-in
// board and flash: it picks the algorithm by device name, runs the socket tests and Validate, then
// the Program job and the Read job.
// dotnet run --project example -- <device menu name> <image file> [<otp image file>]
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoMcxMx25;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using ViperExceptions;

BaseAlgo[] algorithms = { new AlgoMx25(), new AlgoMx25X06E(), new AlgoMcxMx25.Mx25X066.AlgoMx25X066() };
var algo = args.Length >= 2 ? algorithms.FirstOrDefault(a => a.DeviceMenuName == args[0]) : null;
if (algo == null)
{
    Console.Error.WriteLine("usage: <device menu name> <image file> [<otp image file>]");
    Console.Error.WriteLine("devices: " + string.Join(", ", algorithms.Select(a => a.DeviceMenuName)));
    return 1;
}

// A blank flash of the algorithm's ID and size, with a unique ID in its SFDP table.
var flash = new SerialFlash(algo.ChipId, (int)(algo.NumUserPages * algo.PageSize));
for (var i = 0; i < 15; i++)
{
    flash.Sfdp[0x70 + i] = (byte)(0xA0 + i);
}
var site = new DutSite(1, flash);
IDutFpga fpga = algo;
fpga.InitDut(site, fpga.ConstructHardwareControl(site), site, site);
algo.Init();

try
{
    IDutDeviceInSocketTests socket = algo;
    if (socket.DoEmptySocketTest())
    {
        throw new ViperException(ErrorCodes.Failure, "The socket is empty");
    }
    socket.DoContinuityTest();
    Console.WriteLine("Socket tests: pass");

    var regions = new List<int>();
    var ranges = new List<MemoryRange>();
    for (var index = 0; index < args.Length - 1; index++)
    {
        if (index >= algo.MemoryRegions.Count)
        {
            throw new ViperException(ErrorCodes.Failure, $"{algo.DeviceMenuName} has no OTP region");
        }
        var image = File.ReadAllBytes(args[index + 1]);
        var region = algo.MemoryRegions[index];
        if (image.Length > region.Data.Length)
        {
            throw new ViperException(ErrorCodes.Failure, $"{args[index + 1]} is larger than {region.Name} ({region.Data.Length} bytes)");
        }
        image.CopyTo(region.Data, 0);
        regions.Add(index);
        ranges.Add(new MemoryRange { MemoryRegionIndex = index, ByteLength = image.Length });
    }
    algo.MemoryRanges = ranges;

    var errors = new Collection<DriverValidationError>();
    if (algo.Validate(ref errors))
    {
        throw new ViperException(ErrorCodes.Validation, string.Join(Environment.NewLine, errors.Select(e => e.Message)));
    }

    algo.JobProcessEnum = 0;
    algo.JobBceProcessEnum = 3;
    algo.Execute(ExecutionFlowType.Program, regions.ToArray(), site);
    Console.WriteLine("Program job (erase, blank check, program, verify): pass");

    regions.ForEach(index => Array.Clear(algo.MemoryRegions[index].Data));
    algo.Execute(ExecutionFlowType.Read, regions.ToArray(), site);
    File.WriteAllBytes(args[1] + ".read", algo.FlashCrc32.Data);
    Console.WriteLine($"Read job: pass, flash region written to {args[1]}.read");
    Console.WriteLine("Device info: " + algo.CollectDeviceInfo());
    return 0;
}
catch (Exception e) when (e is ViperException or IOException)
{
    Console.Error.WriteLine($"FAIL: {e.Message}");
    return 1;
}
