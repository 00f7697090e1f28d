// Stand-in for the programmer framework's structured exceptions (ViperExceptions): the error
// codes that the algorithms and the FPGA API name.
namespace ViperExceptions
{
    public enum ErrorCodes
    {
        Failure = 1,
        Validation,
        IncorrectConfigurationSuppliedToMethod,
        Configuration,
        Driver,
        DeviceInitialization,
        OperationFailed,
        OperationAborted,
        OperationNotSupported,
        RegisterSettingsError,
        Erasing,
        Verify,
        UNKNOWN_PIN,
        CONTINUITY_TEST_FAIL
    }

    /// <summary>
    /// An error that stops a job, with its code.
    /// </summary>
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorCodes Code { get; }
    }
}
