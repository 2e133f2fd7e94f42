using System;

namespace Fenlalio.CommonLibrary.Helpers
{
    /// <summary>
    /// Writes log entries to standard error.
    /// </summary>
    public class LogHelper
    {
        public static LogHelper Instance { get; } = new LogHelper();

        public void Error(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
