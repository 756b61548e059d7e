/*
 * Hosts the license tests in a WPF window. The click handler swaps Console.Out for a StringWriter,
 * runs LicenseStressTest.RunAllTests, restores the original writer, and shows the captured text
 * (or the error) in TestResults.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CrosshairOverlay.App.Tools
{
    public partial class StressTestRunner : Window
    {
        public StressTestRunner()
        {
            InitializeComponent();
            this.Title = "CrosshairOverlay - Stress Test Suite";
        }

        private void RunLicenseTests_Click(object sender, RoutedEventArgs e)
        {
            var output = new System.Text.StringBuilder();
            // The original writer is kept so that console output can be restored on both the
            // success and the failure path.
            var originalOut = Console.Out;
            
            try
            {
                using (var writer = new StringWriter(output))
                {
                    Console.SetOut(writer);
                    LicenseStressTest.RunAllTests();
                    // The original writer is restored while the StringWriter is still open, before
                    // the using block disposes it.
                    Console.SetOut(originalOut);
                }
                
                TestResults.Text = output.ToString();
            }
            catch (Exception ex)
            {
                // An exception inside RunAllTests skips the restore above, so it is repeated here.
                Console.SetOut(originalOut);
                TestResults.Text = $"Error running tests: {ex.Message}\n\n{ex.StackTrace}";
            }
        }
    }
}
