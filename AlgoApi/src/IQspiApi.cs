namespace AlgoApi
{
    /// <summary>
    /// One on a pair of Command API Interfaces
    /// -- This one contains APIs related specifically to the generic qSPI implementation that is more generic
    /// </summary>
    public interface IQspiApi
    {
        /// <summary>
        /// These calls switch the interface into and back out of quad SPI.
        /// </summary>
        void SetQspiMode();
        void ResetQspiMode();
    }
}
