using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Diagnostics;
using CrosshairOverlay.App.Models;
using CrosshairOverlay.App.Services;
using CrosshairOverlay.App.Interop;

namespace CrosshairOverlay.App.Windows
{
    public partial class ActivationWindow : Window
    {
        private readonly SettingsService _settingsService;
        private readonly LicenseService _licenseService;
        private CrosshairSettings _settings;

        /// <summary>
        /// Set only on a successful save in OnActivate; any other close leaves it false.
        /// </summary>
        public bool WasActivated { get; private set; } = false;
        /// <summary>
        /// Stays null if the window closes without any of its buttons being used, so callers must
        /// handle null.
        /// </summary>
        public CrosshairSettings? ResultSettings { get; private set; }

        public ActivationWindow(CrosshairSettings currentSettings)
        {
            _settingsService = new SettingsService();
            _licenseService = new LicenseService();
            
            // Initialize component - this must happen before any event handlers that use UI elements
            InitializeComponent();
            
            // A null argument falls back to the settings stored on disk, so Save later writes back
            // a full settings object.
            _settings = currentSettings ?? _settingsService.Load();
            
            // Set icon from main window (like MainWindow does it)
            try 
            { 
                this.Icon = System.Windows.Application.Current.MainWindow?.Icon; 
            } 
            catch 
            { 
                // Ignore if icon not available
            }
            
            // Set dark title bar (like MainWindow does it)
            try 
            { 
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle; 
                Interop.Win32.TryEnableDarkTitleBar(hwnd); 
            } 
            catch 
            { 
                // Ignore errors if title bar darkening fails
            }
            
            // Position window in upper right corner
            PositionWindowInCorner();
            
            // Wire up events AFTER InitializeComponent so UI elements are available
            WireEvents();
            
            // Update UI AFTER events are wired and InitializeComponent has run
            UpdateUI();
        }
        
        private void PositionWindowInCorner()
        {
            // Position in upper right corner with margin
            // Use Loaded event to ensure ActualWidth/ActualHeight are available
            Loaded += (s, e) =>
            {
                try
                {
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;
                    
                    // Ensure layout is measured
                    UpdateLayout();
                    
                    // Before layout completes ActualWidth/ActualHeight can be 0;
                    // MinWidth/MinHeight keep the offset sane. Example: 1920 wide screen, 400 wide
                    // window gives Left = 1920 - 400 - 20 = 1500.
                    double windowWidth = ActualWidth > 0 ? ActualWidth : MinWidth;
                    double windowHeight = ActualHeight > 0 ? ActualHeight : MinHeight;
                    
                    // Position in top-right corner with margin
                    Left = screenWidth - windowWidth - 20; // 20px margin from right
                    Top = 20; // 20px margin from top
                    
                    // Keep window on top
                    SourceInitialized += (_, __) =>
                    {
                        var hwnd = new WindowInteropHelper(this).Handle;
                        if (hwnd != IntPtr.Zero)
                        {
                            Interop.Win32.SetWindowPos(hwnd, Interop.Win32.HWND_TOPMOST, 0, 0, 0, 0,
                                Interop.Win32.SWP_NOSIZE | Interop.Win32.SWP_NOMOVE | Interop.Win32.SWP_NOACTIVATE | Interop.Win32.SWP_SHOWWINDOW);
                        }
                    };
                }
                catch
                {
                    // Fallback to center if positioning fails
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            };
        }

        private void WireEvents()
        {
            // Wire up events - these must be called after InitializeComponent
            ActivationKeyInput.TextChanged += OnActivationKeyChanged;
            ActivationKeyInput.KeyDown += OnActivationKeyKeyDown;
            ActivateBtn.Click += OnActivate;
            ContinueTrialBtn.Click += OnContinueTrial;
        }

        private void UpdateUI()
        {
            // Update Activate button state
            bool hasKey = !string.IsNullOrWhiteSpace(ActivationKeyInput.Text);
            // OnActivationKeyKeyDown checks this flag, so Enter does nothing while the box is
            // blank.
            ActivateBtn.IsEnabled = hasKey;
            
            // If the key input is empty, prompt to enter key
            if (string.IsNullOrWhiteSpace(ActivationKeyInput.Text))
            {
                ShowStatus("Enter your activation key to unlock full features.", false);
            }
        }

        private void OnActivationKeyChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUI();
        }
        
        private void OnActivationKeyKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // If user presses Enter in the key input, try to activate
            if (e.Key == Key.Enter && ActivateBtn.IsEnabled)
            {
                // Enter goes through the same path as the button, including validation and the
                // delayed close.
                OnActivate(sender, e);
            }
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is stripped, so the key that is validated and saved never
            // carries pasted spaces.
            string key = ActivationKeyInput.Text?.Trim() ?? string.Empty;
            
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowStatus("Please enter an activation key.", true);
                return;
            }

            // Validate key
            bool isValid = _licenseService.ValidateActivationKey(key);

            if (!isValid)
            {
                ShowStatus("Invalid activation key. Please check your key and try again.", true);
                // Focus and select the rejected key so the user can overwrite it at once.
                ActivationKeyInput.Focus();
                ActivationKeyInput.SelectAll();
                return;
            }

            try
            {
                // Save settings
                _settings.ActivationKey = key;
                _settings.IsActivated = true;
                _settingsService.Save(_settings);
                
                WasActivated = true;
                ResultSettings = _settings;

                // Show success and close window after brief delay
                ShowStatus("✓ Activation successful! You now have full access to all features.", false);
                
                // Close window after brief delay to show message
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                // The 1.5 s delay keeps the success message on screen before the window goes away.
                timer.Tick += (_, __) =>
                {
                    // Stopped first so the tick runs only once.
                    timer.Stop();
                    // Only use DialogResult if window was shown with ShowDialog()
                    if (IsLoaded)
                    {
                        try 
                        { 
                            // Setting DialogResult closes the window but throws
                            // InvalidOperationException unless it was opened with ShowDialog; the
                            // catch closes it instead.
                            DialogResult = true; 
                        } 
                        catch 
                        { 
                            // Window wasn't shown as dialog, just close it
                            Close();
                        }
                    }
                    else
                    {
                        // Window wasn't shown with ShowDialog, just close it
                        Close();
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                ShowStatus($"Failed to save activation: {ex.Message}. Please check file permissions and try again.", true);
            }
        }

        private void OnContinueTrial(object sender, RoutedEventArgs e)
        {
            // Ensure trial is marked as not activated
            try
            {
                // Choosing the trial clears any stored key, so activation must be entered again
                // later.
                _settings.IsActivated = false;
                _settings.ActivationKey = null;
                _settingsService.Save(_settings);
            }
            catch (Exception ex)
            {
                // Show error but still allow continuing trial
                ShowStatus($"Warning: Could not save trial preference: {ex.Message}. Continuing anyway...", true);
            }
            
            // The result is set even when the save failed, so the caller always gets the trial
            // outcome from this button.
            WasActivated = false;
            ResultSettings = _settings;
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

        private void ShowStatus(string message, bool isError)
        {
            StatusMessage.Text = message;
            
            if (isError)
            {
                // Red-toned palette for errors; each call builds new brushes from the hex strings.
                StatusBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#2A1F1F");
                StatusBorder.BorderBrush = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#5A3A3A");
                StatusMessage.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#FF6B6B");
            }
            else
            {
                StatusBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#121318");
                StatusBorder.BorderBrush = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#1A1B20");
                StatusMessage.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("#EDEDED");
            }
            
            // Nothing in this window hides the status area again once a message has been shown.
            StatusBorder.Visibility = Visibility.Visible;
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the left button is no longer down by the time it runs; that
                // case is ignored.
                try { DragMove(); } catch { }
            }
        }

        private void OnGetLicense(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open the payment link
                var url = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID";
                var startInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it Process.Start treats the URL as an executable and fails.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Could not open license purchase page.\n\nError: {ex.Message}\n\nPlease visit https://buy.stripe.com/YOUR_PAYMENT_LINK_ID manually.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // If no result was set, default to not activated (trial mode)
            if (ResultSettings == null)
            {
                WasActivated = false;
                ResultSettings = _settings;
            }
            Close();
        }
    }
}
