/*
 * Checks the text that Logger writes to the file named by the VISION_LOG_FILE environment
 * variable. Each test logs a message or exception marked with a fresh GUID, so older entries in
 * the same file cannot satisfy the assertions. It then looks for the exact layout of level,
 * context, member, file, line and message.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using VisionLoggerManaged;
    using Xunit;

    public class LoggerTests
    {
        static string LogText()
        {
            return File.ReadAllText(Environment.GetEnvironmentVariable("VISION_LOG_FILE"));
        }

        /// <summary>
        /// The compiler fills in the path and line of the call site, giving the same "file,
        /// newline, sourceLineNumber N" tail that the logger writes into its context.
        /// </summary>
        static string FileAndLine([CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            return file + "\n sourceLineNumber " + line;
        }

        [Fact]
        public void LogMessageWritesLevelContextAndMessage()
        {
            var message = "message " + Guid.NewGuid();
            // FileAndLine must stay on the same line as LogMessage, so that both capture the same
            // caller line number; moving it to its own line makes the expected text differ by one.
            Logger.LogMessage(Logger.LogLevel.Warning, message); var fileAndLine = FileAndLine();

            Assert.Contains("Warning: Context \n memberName LogMessageWritesLevelContextAndMessage\n sourceFilePath " + fileAndLine + "\nMessage: " + message + ".\n", LogText());
        }

        [Fact]
        public void LogExceptionWritesErrorWithTypeMessageAndStackTrace()
        {
            var message = "failure " + Guid.NewGuid();
            Exception caught = null;
            try
            {
                throw new InvalidOperationException(message);
            }
            catch (Exception e)
            {
                caught = e;
                Logger.LogException(e);
            }

            var log = LogText();
            Assert.Contains("Error: Context\n memberName LogExceptionWritesErrorWithTypeMessageAndStackTrace\n", log);
            // The stack trace is taken from the caught exception, so the logged trace must match
            // it character for character.
            Assert.Contains("Exception: System.InvalidOperationException\nMessage: " + message + "\nStackTrace: \n" + caught.StackTrace + "\n", log);
        }
    }
}
