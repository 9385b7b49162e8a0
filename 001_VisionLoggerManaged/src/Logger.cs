/*
 * Builds a text entry with the caller's member name, source file path and line number, plus a
 * message or exception details, and passes it with a level to the native VisionLogMessage export.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace VisionLoggerManaged
{
    public class Logger
    {
        /// <summary>
        /// CharSet.Ansi marshals the string as a narrow ANSI buffer.
        /// </summary>
        [DllImport (@"VisionBoostLogger.dll", EntryPoint = "VisionLogMessage", CallingConvention = CallingConvention.StdCall, SetLastError =true, CharSet = CharSet.Ansi)]
        private static extern void InternalLogMessage(string msg, LogLevel level);
        /// <summary>
        /// Sent as its integer value, Debug 0 through App 4, so reordering members changes the
        /// levels the native side receives.
        /// </summary>
        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error,
            App,
        }

        /// <summary>
        /// The compiler fills the Caller arguments at each call site unless they are passed
        /// explicitly.
        /// </summary>
        public static void LogMessage(LogLevel level, string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Context \n memberName {0}\n sourceFilePath {1}\n sourceLineNumber {2}\n", memberName, sourceFilePath, sourceLineNumber);
            sb.AppendFormat("Message: {0}.", message);

            InternalLogMessage(sb.ToString(), level);
        }

        public static void LogException(Exception ex, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Context\n memberName {0}\n sourceFilePath {1}\n sourceLineNumber {2}\n", memberName, sourceFilePath, sourceLineNumber);
            // A null ex throws NullReferenceException here, before anything is logged.
            sb.AppendFormat("Exception: {0}\n", ex.GetType());
            sb.AppendFormat("Message: {0}\n", ex.Message);
            sb.AppendFormat("StackTrace: \n{0}\n", ex.StackTrace);

            InternalLogMessage(sb.ToString(), LogLevel.Error);
        }
    }
}
