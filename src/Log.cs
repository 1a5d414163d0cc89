using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace SydeRio
{
    /// <summary>
    /// Appends one line a call to SydeRio.log in the temp folder, naming the method that called.
    /// A failure to log is swallowed, so logging never breaks a sign-in.
    /// </summary>
    internal static class Log
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "SydeRio.log");
        private static readonly object FileLock = new object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write()
        {
            Append(string.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write(string message)
        {
            Append(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodCall()
        {
            Append(string.Empty);
        }

        // Frame 0 is this method, frame 1 the public one above, frame 2 its caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Append(string message)
        {
            try
            {
                var caller = new StackFrame(2).GetMethod();
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}.{2}] {3}{4}",
                    DateTime.Now, caller?.DeclaringType?.Name, caller?.Name, message, Environment.NewLine);
                lock (FileLock)
                {
                    File.AppendAllText(LogFile, line);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
