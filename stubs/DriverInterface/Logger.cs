// Stand-in for the programmer framework's logger (DataIO.Logger): writes to the console.
namespace DataIO.Logger
{
    public class DAIOLogger
    {
        /// <summary>
        /// A message without arguments is written as it is, so braces in it need no escaping.
        /// </summary>
        public void Info(string message, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
