// Stand-in for the TV server's log (TvLibrary).
using System;

namespace TvLibrary.Log
{
    /// <summary>
    /// Writes the log to standard error
    /// </summary>
    public static class Log
    {
        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
