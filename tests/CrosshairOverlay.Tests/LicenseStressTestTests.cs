using System;
using System.IO;
using CrosshairOverlay.App.Tools;
using Xunit;

namespace CrosshairOverlay.Tests
{
    public class LicenseStressTestTests
    {
        [Fact]
        public void RunAllTestsReportsNoFailure()
        {
            var originalOut = Console.Out;
            using var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                LicenseStressTest.RunAllTests();
            }
            finally
            {
                Console.SetOut(originalOut);
            }

            Assert.Matches(@"Results: \d+ passed, 0 failed", writer.ToString());
        }
    }
}
