/*
 * Checks that Logger.Log writes the level's number, a space and the formatted message to standard
 * error.
 */
using System;
using System.IO;
using ExLogger;
using Xunit;

namespace Tests
{
    [Collection("Exchange")]
    public class LoggerTests
    {
        [Fact]
        public void LogHandsTheFormattedLineAndTheLevelsNumberToTheSink()
        {
            // Console.Error is process-wide, so the "Exchange" collection's disabled
            // parallelization keeps other tests from writing into this capture.
            TextWriter old = Console.Error;
            StringWriter err = new StringWriter();
            Console.SetError(err);
            try
            {
                new Logger().Log(LogLevel.ERROR, "{0} of {1} in {2}", 1, 2, "queue");
            }
            finally
            {
                Console.SetError(old);
            }
            Assert.Equal("0 1 of 2 in queue" + Environment.NewLine, err.ToString());
        }
    }
}
