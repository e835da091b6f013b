/*
 * Checks that both loggers print plain messages unchanged and put a prefix before warnings and
 * errors. It also checks that the file logger writes the same text to a file under the config
 * folder, and that a new logger for the same name starts that file again, so only the new text
 * remains.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class LoggerTests
    {
        static void LogThree(ILogger logger)
        {
            logger.Log("plain");
            logger.LogWarning("careful");
            logger.LogError("broken");
        }

        /// <summary>
        /// This is the expected output of LogThree. Each call ends with Environment.NewLine,
        /// warnings get "warning: " in front and errors get "error: ".
        /// </summary>
        static readonly string threeLines = "plain" + Environment.NewLine + "warning: careful" + Environment.NewLine + "error: broken" + Environment.NewLine;

        [Fact]
        public void ConsoleLoggerPrefixesWarningsAndErrors()
        {
            Assert.Equal(threeLines, ManagerPair.CaptureConsole(() => LogThree(new ConsoleLogger())));
        }

        [Fact]
        public void FileLoggerWritesEachCallToItsFileAndConsoleAndStartsEmpty()
        {
            var configFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Pointing XDG_CONFIG_HOME at a fresh temp folder keeps the log out of the real config
            // folder. The assert below shows the logger appends "LocalLow/" straight onto this
            // value, with no separator in between.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configFolder);
            var name = "test_" + Guid.NewGuid().ToString("N");
            var logger = new FileLogger(name);
            // The log path lives only in the private _path field, so the test reads it by
            // reflection.
            var path = (string)typeof(FileLogger).GetField("_path", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger);
            Assert.StartsWith(configFolder + "LocalLow/", path);
            Assert.EndsWith("/" + name + ".log", path);
            // The folder belongs to the application, which creates it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            Assert.Equal(threeLines, ManagerPair.CaptureConsole(() => LogThree(logger)));
            Assert.Equal(threeLines, File.ReadAllText(path));

            // Console output is captured here only to keep the second logger's echo out of the
            // test output.
            ManagerPair.CaptureConsole(() => new FileLogger(name).Log("again"));
            Assert.Equal("again" + Environment.NewLine, File.ReadAllText(path));
            // Only the LocalLow folder that the logger's path used is deleted.
            Directory.Delete(configFolder + "LocalLow", true);
        }
    }
}
