using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using CrosshairOverlay.App.Interop;

namespace CrosshairOverlay.App.Windows
{
    public partial class DemoVersionWindow : Window
    {
        public bool ShouldShowActivation { get; private set; }
        public bool ShouldContinueTrial { get; private set; }

        public DemoVersionWindow()
        {
            InitializeComponent();
            
            // Set icon from main window (like MainWindow does it)
            try 
            { 
                this.Icon = System.Windows.Application.Current.MainWindow?.Icon; 
            } 
            catch 
            { 
                // Ignore if icon not available
            }
            
            // Set dark title bar
            try 
            { 
                var hwnd = new WindowInteropHelper(this).Handle; 
                Win32.TryEnableDarkTitleBar(hwnd); 
            } 
            catch 
            { 
                // Ignore errors if title bar darkening fails
            }
        }

        private void OnGetLicense(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open purchase page
                var url = "https://store.example/purchase";
                var startInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Could not open license page.\n\nError: {ex.Message}\n\nPlease visit https://store.example/purchase manually.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            ShouldShowActivation = true;
            // Only use DialogResult if window was shown with ShowDialog()
            if (IsLoaded)
            {
                try { DialogResult = true; } catch { Close(); }
            }
            else
            {
                Close();
            }
        }

        private void OnTryIt(object sender, RoutedEventArgs e)
        {
            ShouldContinueTrial = true;
            // Only use DialogResult if window was shown with ShowDialog()
            if (IsLoaded)
            {
                try { DialogResult = true; } catch { Close(); }
            }
            else
            {
                Close();
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Keep window on top when it loses focus
            if (!Topmost)
            {
                Topmost = true;
            }
        }
    }
}
