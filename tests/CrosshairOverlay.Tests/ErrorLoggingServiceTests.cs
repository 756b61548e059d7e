using System;
using System.IO;
using CrosshairOverlay.App.Services;
using Xunit;

namespace CrosshairOverlay.Tests
{
    public class ErrorLoggingServiceTests
    {
        [Fact]
        public void LogErrorWritesContextAndMessageToTheDaysLog()
        {
            // On Linux the application-data folder is XDG_CONFIG_HOME
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

            new ErrorLoggingService().LogError("Test.Context", new InvalidOperationException("disk on fire"));

            var log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrosshairOverlay", "Logs", $"error_{DateTime.Now:yyyyMMdd}.log"));
            Assert.Contains("ERROR in Test.Context: InvalidOperationException: disk on fire", log);
        }
    }
}
