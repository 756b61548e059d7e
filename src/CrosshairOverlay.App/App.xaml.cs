/*
 * Runs the crosshair overlay as a tray application. Startup first claims a named, system-wide
 * mutex; if another process already holds it, the existing copy's window is brought forward and
 * this process shuts down. Otherwise it loads settings, falling back to defaults, and runs the
 * demo/activation dialogs. It then creates the MainWindow overlay from those settings, builds the
 * notify-icon menu and opens the settings window. The _settings field is the single current
 * configuration: the settings and activation dialogs replace it and save it through
 * SettingsService, and the overlay is lowered out of topmost while those dialogs are open. OnExit
 * releases the mutex and removes the tray icon.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using CrosshairOverlay.App.Models;
using CrosshairOverlay.App.Services;
using CrosshairOverlay.App.Windows;
using CrosshairOverlay.App.Interop;
using System.Threading;

namespace CrosshairOverlay.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created only at the end of OnStartup, so it stays null when startup returns early;
        /// UpdateTrayMenu and OnExit both check for that.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _tray;
        /// <summary>
        /// Null until after the license flow in OnStartup has finished, so anything guarded by a
        /// null check on it does nothing before that point.
        /// </summary>
        private MainWindow? _overlay;
        private SettingsService? _settingsService;
        private LicenseService? _licenseService;
        /// <summary>
        /// The current configuration. It is replaced as a whole by the object a dialog returns,
        /// never edited in place, except for the demo branch in OnStartup.
        /// </summary>
        private CrosshairSettings? _settings;
        private ErrorLoggingService? _logger;
        /// <summary>
        /// Non-null only while this process holds the single-instance mutex; it is cleared when
        /// another copy already owns the name, so OnExit has nothing to release in that case.
        /// </summary>
        private static Mutex? _instanceMutex;
        /// <summary>
        /// The "Global\" prefix places the name in the machine-wide kernel namespace, so copies
        /// started in different sessions see the same mutex.
        /// </summary>
        private const string MutexName = @"Global\CrosshairOverlay_SingleInstance_Mutex_v1";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Check if another instance is already running using mutex
            bool createdNew = false;
            // The Mutex constructor can throw, for example when a mutex of that name exists with
            // access rights this process lacks. In that case the process list is scanned by name
            // instead.
            try
            {
                // With initiallyOwned set to true, this thread owns the mutex only if createdNew
                // comes back true; false means another process created the name first.
                _instanceMutex = new Mutex(true, MutexName, out createdNew);
            }
            catch (Exception ex)
            {
                // If mutex creation fails, log it
                _logger?.LogError("App.OnStartup (Mutex Creation)", ex);
                // Check if another instance might exist
                if (IsAnotherInstanceRunning())
                {
                    // Shutdown does not end this method, so the return that follows is what stops
                    // the rest of startup from running.
                    BringExistingInstanceToFront();
                    Shutdown();
                    return;
                }
            }

            // The handle is disposed because this process does not own the mutex. Nulling it keeps
            // OnExit from calling ReleaseMutex on a mutex it never owned, which would throw.
            if (!createdNew)
            {
                // Another instance is running or the mutex could not be created
                _instanceMutex?.Dispose();
                _instanceMutex = null;
                
                // Bring the existing instance to front
                BringExistingInstanceToFront();
                Shutdown();
                return;
            }

            // The base Startup processing runs only after the single-instance check has passed.
            base.OnStartup(e);
            
            // Initialize logging service
            try
            {
                // If construction fails, _logger stays null, and every later use goes through a
                // null-conditional call.
                _logger = new ErrorLoggingService();
                _logger.LogInfo("App.OnStartup", "Application starting");
            }
            catch
            {
                // If logging service fails to initialize, continue without logging
            }
            
            // Turns on visual styles for the WinForms context menu that the tray icon uses.
            System.Windows.Forms.Application.EnableVisualStyles();
            
            // Initialize services with error handling
            try
            {
                // The logger passed here may be null if its creation failed above.
                _settingsService = new SettingsService(_logger);
                _licenseService = new LicenseService();
                _settings = _settingsService.Load();
                _logger?.LogInfo("App.OnStartup", "Settings loaded successfully");
            }
            catch (Exception ex)
            {
                // Services created before the failing call keep their values. For example, if Load
                // throws, _settingsService is still set, so later saves are still attempted
                // against it.
                _logger?.LogError("App.OnStartup (Settings Load)", ex);
                // Use default settings if loading fails
                _settings = CrosshairSettings.CreateDefault();
                System.Windows.MessageBox.Show(
                    $"Warning: Could not load settings. Using default configuration.\n\n" +
                    $"Error: {ex.Message}\n\n" +
                    $"The application will continue, but your previous settings may not be available.",
                    "Settings Load Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            // Check if license is activated
            try
            {
                // The demo window is modal. After it closes, its two flags select one of three
                // paths: open activation, continue the trial, or neither, in which case nothing is
                // changed or saved.
                if (_licenseService != null && !_licenseService.IsActivated(_settings))
                {
                    // Show demo version window first
                    _logger?.LogInfo("App.OnStartup", "License not activated, showing demo version window");
                    var demoWindow = new DemoVersionWindow();
                    demoWindow.ShowDialog();

                    // Check if user clicked to activate license
                    if (demoWindow.ShouldShowActivation)
                    {
                        // Lower overlay below other windows
                        if (_overlay != null)
                        {
                            _overlay.LowerOverlayForDialogs();
                        }

                        // Modal; the window starts from the current settings and reports
                        // WasActivated and ResultSettings once it closes.
                        var activation = new ActivationWindow(_settings);
                        activation.ShowDialog();

                        // Restore overlay to topmost
                        if (_overlay != null)
                        {
                            _overlay.RestoreOverlayToTopmost();
                        }

                        // Both branches adopt the returned settings and save them; they differ
                        // only in whether the save is logged. A null ResultSettings leaves
                        // _settings as it was.
                        if (activation.WasActivated && activation.ResultSettings is not null)
                        {
                            _settings = activation.ResultSettings;
                            try
                            {
                                _settingsService?.Save(_settings);
                                _logger?.LogInfo("App.OnStartup", $"License activation status: {_settings.IsActivated}");
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogError("App.OnStartup (Save After Activation)", ex);
                            }
                        }
                        else if (activation.ResultSettings is not null)
                        {
                            _settings = activation.ResultSettings;
                            try
                            {
                                _settingsService?.Save(_settings);
                            }
                            catch
                            {
                                // Ignore save errors
                            }
                        }
                    }
                    else if (demoWindow.ShouldContinueTrial)
                    {
                        // User chose to continue with demo version - ensure IsActivated is FALSE
                        _settings.IsActivated = false;
                        // The stored key is cleared along with the flag, so the saved settings
                        // carry no activation data while the demo runs.
                        _settings.ActivationKey = null;
                        try
                        {
                            _settingsService?.Save(_settings);
                        }
                        catch
                        {
                            // Ignore save errors
                        }
                    }
                }
                else
                {
                    _logger?.LogInfo("App.OnStartup", "License is activated");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the license flow is logged, and startup continues with whatever
                // _settings holds at that moment.
                _logger?.LogError("App.OnStartup (License Check)", ex);
                // Continue even if license check fails
            }

            // With --stress-test on the command line, StressTestRunner runs modally in place of
            // the overlay and the app then exits. The overlay and tray are never created on this
            // path, so OnExit skips tray cleanup.
            if (Array.IndexOf(e.Args, "--stress-test") >= 0)
            {
                new Tools.StressTestRunner().ShowDialog();
                Shutdown();
                return;
            }

            _overlay = new MainWindow(_settings);
            
            // Set window icon to match tray icon
            try
            {
                // The vector icon is only cosmetic, so a failure here leaves the window's default
                // icon.
                _overlay.Icon = CreateCrosshairWindowIcon();
            }
            catch
            {
                // If icon creation fails, window will use default icon
            }
            
            _overlay.Show();

            // The icon file under Assets is preferred; when it cannot be loaded or generated, the
            // 32×32 drawn icon is used instead.
            _tray = new System.Windows.Forms.NotifyIcon()
            {
                Icon = TryLoadAppIcon() ?? CreateCrosshairTrayIcon(),
                Visible = true,
                Text = "CrosshairOverlay"
            };

            // UpdateTrayMenu builds the same layout: a disabled status line, the license items
            // only when not activated, then show/hide, settings, a separator and exit. A change to
            // one builder needs the same change in the other.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            
            // License status display
            var licenseStatus = new System.Windows.Forms.ToolStripMenuItem(
                _licenseService != null && _licenseService.IsActivated(_settings) ? "✓ License Activated" : "Demo Version")
            {
                Enabled = false
            };
            menu.Items.Add(licenseStatus);
            
            // A missing license service counts as not activated here, so the purchase and
            // activation items are shown.
            if (_licenseService == null || !_licenseService.IsActivated(_settings))
            {
                var getLicenseMenuItem = new System.Windows.Forms.ToolStripMenuItem("Get a License");
                getLicenseMenuItem.Click += (_, __) => OpenLicensePage();
                menu.Items.Add(getLicenseMenuItem);
                
                var activateMenuItem = new System.Windows.Forms.ToolStripMenuItem("Activate Software");
                activateMenuItem.Click += (_, __) => OpenActivation();
                menu.Items.Add(activateMenuItem);
                
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            }
            
            var toggleMenuItem = new System.Windows.Forms.ToolStripMenuItem("Show/Hide Overlay");
            toggleMenuItem.Click += (_, __) => ToggleOverlay();
            menu.Items.Add(toggleMenuItem);
            
            var settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem("Settings");
            settingsMenuItem.Click += (_, __) => OpenSettings();
            menu.Items.Add(settingsMenuItem);
            
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            
            var exitMenuItem = new System.Windows.Forms.ToolStripMenuItem("Exit");
            exitMenuItem.Click += (_, __) => RequestExit();
            menu.Items.Add(exitMenuItem);
            
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, __) => OpenSettings();

            // The settings window opens on every normal startup, right after the tray icon
            // appears.
            OpenSettings();
        }

        /// <summary>
        /// Looks for Assets\app.ico next to the executable. If the file is missing, it generates
        /// the file and reads it back; otherwise it returns null so the caller draws the fallback
        /// icon. If the file exists but cannot be read, GenerateAppIconIfNeeded leaves it alone
        /// because it exists, the second load fails as well, and null is returned.
        /// </summary>
        private System.Drawing.Icon? TryLoadAppIcon()
        {
            try
            {
                // Try to load from assets first
                var assetsIconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
                if (System.IO.File.Exists(assetsIconPath))
                {
                    return new System.Drawing.Icon(assetsIconPath);
                }
            }
            catch
            {
                // Continue to generate icon
            }

            // If assets icon doesn't exist, generate the crosshair icon and save it
            try
            {
                // Creates the icon file only if it is absent; every failure inside is swallowed,
                // including a program folder that cannot be written.
                GenerateAppIconIfNeeded();
                var assetsIconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
                if (System.IO.File.Exists(assetsIconPath))
                {
                    return new System.Drawing.Icon(assetsIconPath);
                }
            }
            catch
            {
                // Continue to use fallback
            }

            return null; // Will fall back to CreateCrosshairTrayIcon()
        }

        /// <summary>
        /// Draws a 256×256 crosshair and writes it to Assets\app.ico only when no file exists
        /// there, so an existing file is never replaced.
        /// </summary>
        private void GenerateAppIconIfNeeded()
        {
            try
            {
                var assetsDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                // CreateDirectory does nothing when the folder already exists, so this is safe to
                // call on every run.
                System.IO.Directory.CreateDirectory(assetsDir);
                var iconPath = System.IO.Path.Combine(assetsDir, "app.ico");

                if (!System.IO.File.Exists(iconPath))
                {
                    // Generate crosshair icon
                    var bitmap = new System.Drawing.Bitmap(256, 256);
                    using (var g = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(System.Drawing.Color.Transparent);
                        
                        var crosshairColor = System.Drawing.Color.FromArgb(0, 212, 255); // Cyan/teal
                        
                        // Parameters
                        float outerRingStroke = 21f;
                        float innerStroke = 18f;
                        float innerLength = 76.8f;
                        
                        // Outer thick ring
                        float ringStrokeHalfWidth = outerRingStroke / 2f;
                        var pen = new System.Drawing.Pen(crosshairColor, outerRingStroke);
                        // The ellipse is inset by half the stroke width so the outer edge of the
                        // stroke touches the bitmap border. With a stroke of 21 the half width is
                        // 10.5, so the ellipse is 235 wide starting at 10.5, and its stroke spans
                        // 0 to 256.
                        g.DrawEllipse(pen, 
                            ringStrokeHalfWidth, 
                            ringStrokeHalfWidth, 
                            256f - outerRingStroke, 
                            256f - outerRingStroke);
                        
                        // Inner crosshair lines
                        pen.Width = innerStroke;
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        
                        // Each arm starts on the ring's centre line (10.5) and runs 76.8 inward.
                        // The top arm covers y 10.5–87.3 and the bottom arm y 245.5–168.7, which
                        // leaves a gap around the centre at 128; the round caps add 9, half the
                        // stroke, at each end.
                        float innerEdge = ringStrokeHalfWidth;
                        float center = 128f;
                        
                        // Top vertical line
                        g.DrawLine(pen, center, innerEdge, center, innerEdge + innerLength);
                        
                        // Bottom vertical line
                        g.DrawLine(pen, center, 256f - innerEdge, center, 256f - innerEdge - innerLength);
                        
                        // Left horizontal line
                        g.DrawLine(pen, innerEdge, center, innerEdge + innerLength, center);
                        
                        // Right horizontal line
                        g.DrawLine(pen, 256f - innerEdge, center, 256f - innerEdge - innerLength, center);
                        
                        pen.Dispose();
                    }
                    
                    // Convert bitmap to icon
                    using (var icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon()))
                    using (var stream = new System.IO.FileStream(iconPath, System.IO.FileMode.Create))
                    {
                        icon.Save(stream);
                    }
                    bitmap.Dispose();
                }
            }
            catch
            {
                // Ignore icon generation errors
            }
        }

        /// <summary>
        /// Draws a 32×32 crosshair at runtime for when no icon file is available.
        /// </summary>
        private System.Drawing.Icon CreateCrosshairTrayIcon()
        {
            // Create a fallback icon if assets icon is not available
            var bmp = new System.Drawing.Bitmap(32, 32);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0, 212, 255), 2.5f);
                // The ring is centred at 16 with radius 12 (4 to 28). The arms run from the ring
                // to 5 pixels from the centre (4–11 and 21–28), leaving a clear centre between 11
                // and 21.
                g.DrawEllipse(pen, 4, 4, 24, 24);
                pen.Width = 2.5f;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLine(pen, 16, 4, 16, 11);
                g.DrawLine(pen, 16, 21, 16, 28);
                g.DrawLine(pen, 4, 16, 11, 16);
                g.DrawLine(pen, 21, 16, 28, 16);
            }
            // The returned Icon wraps the HICON handle that GetHicon created from the bitmap.
            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }

        /// <summary>
        /// Builds the window icon as vector geometry in a 16-unit square, so WPF can scale it to
        /// whatever size the window icon needs.
        /// </summary>
        private System.Windows.Media.ImageSource CreateCrosshairWindowIcon()
        {
            var drawingGroup = new System.Windows.Media.DrawingGroup();
            var color = System.Windows.Media.Color.FromRgb(0, 212, 255); // Cyan/teal to match
            
            // Outer ring
            var ringPen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color),
                2.5);
            // The ring is centred at (8,8) with radius 8, so its centre line meets the edges of
            // the square. With a 2.5 pen, the stroke extends 1.25 beyond the square on each side.
            var ringGeometry = new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(8, 8),
                8,
                8);
            drawingGroup.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, ringPen, ringGeometry));
            
            // Inner crosshair lines
            var linePen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color),
                2.5);
            linePen.StartLineCap = System.Windows.Media.PenLineCap.Round;
            linePen.EndLineCap = System.Windows.Media.PenLineCap.Round;
            
            // Top vertical line
            drawingGroup.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, linePen, new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(8, 0),
                    new System.Windows.Point(8, 5))));
            
            // Bottom vertical line
            drawingGroup.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, linePen, new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(8, 11),
                    new System.Windows.Point(8, 16))));
            
            // Left horizontal line
            drawingGroup.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, linePen, new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(0, 8),
                    new System.Windows.Point(5, 8))));
            
            // Right horizontal line
            drawingGroup.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, linePen, new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(11, 8),
                    new System.Windows.Point(16, 8))));
            
            return new System.Windows.Media.DrawingImage(drawingGroup);
        }

        /// <summary>
        /// Uses the same show/hide logic as the hotkey handler in MainWindow. After Show, topmost
        /// is reasserted so the overlay appears above other topmost windows.
        /// </summary>
        private void ToggleOverlay()
        {
            if (_overlay is null)
            {
                return;
            }

            if (_overlay.Visibility == Visibility.Visible)
            {
                _overlay.Hide();
            }
            else
            {
                _overlay.Show();
                _overlay.EnsureWindowPosition();
            }
        }

        /// <summary>
        /// Opens a new, non-modal settings window on each call, lowering the overlay while it is
        /// open and restoring topmost when it closes.
        /// </summary>
        private void OpenSettings()
        {
            if (_overlay is null)
            {
                return;
            }

            _overlay.LowerOverlayForDialogs();
            var settingsWindow = new SettingsWindow(_settings!)
            {
                Owner = _overlay
            };
            // On each change the new settings replace _settings, are saved, and are applied to the
            // overlay. Save is not wrapped in a try here, so if it throws, the exception reaches
            // the code raising SettingsChanged and the overlay is not updated.
            settingsWindow.SettingsChanged += s =>
            {
                _settings = s;
                _settingsService?.Save(s);
                // Dispatcher.Invoke runs ApplySettings synchronously on the overlay's thread, so
                // the handler also works if the event is raised from another thread.
                _overlay.Dispatcher.Invoke(() => _overlay.ApplySettings(s));
            };
            settingsWindow.Closed += (_, __) => _overlay.RestoreOverlayToTopmost();
            settingsWindow.Show();
            settingsWindow.Activate();
        }

        private void OpenLicensePage()
        {
            try
            {
                // UseShellExecute lets the shell open the address with the default handler; if
                // that fails, the address is shown to the user instead.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://store.example/purchase",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Could not open license page.\n\nError: {ex.Message}\n\nPlease visit https://store.example/purchase manually.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs the activation dialog modally from the tray, with the overlay lowered around it.
        /// </summary>
        private void OpenActivation()
        {
            if (_overlay is null)
            {
                return;
            }

            // Lower overlay below other windows
            _overlay.LowerOverlayForDialogs();

            var activationWindow = new ActivationWindow(_settings!);
            activationWindow.ShowDialog();

            // Restore overlay to topmost
            _overlay.RestoreOverlayToTopmost();

            // On activation, the settings are saved, applied to the overlay and the tray menu is
            // rebuilt, all inside one try. If Save throws, the overlay update and the menu rebuild
            // are skipped.
            if (activationWindow.WasActivated && activationWindow.ResultSettings is not null)
            {
                _settings = activationWindow.ResultSettings;
                try
                {
                    _settingsService?.Save(_settings);
                    _logger?.LogInfo("App.OpenActivation", $"License activation status: {_settings.IsActivated}");
                    _overlay.Dispatcher.Invoke(() => _overlay.ApplySettings(_settings));
                    // Refresh tray menu to show updated license status
                    UpdateTrayMenu();
                }
                catch (Exception ex)
                {
                    _logger?.LogError("App.OpenActivation (Save)", ex);
                    // Continue even if save fails
                }
            }
            else if (activationWindow.ResultSettings is not null)
            {
                // Just save whatever settings were returned
                _settings = activationWindow.ResultSettings;
                try
                {
                    _settingsService?.Save(_settings);
                }
                catch
                {
                    // Ignore save errors
                }
                // Refresh tray menu
                UpdateTrayMenu();
            }
        }

        /// <summary>
        /// Rebuilds the whole context menu because the license items depend on the activation state
        /// at the moment of the call. The new strip replaces the old one on the tray icon.
        /// </summary>
        private void UpdateTrayMenu()
        {
            if (_tray is null)
            {
                return;
            }

            var menu = new System.Windows.Forms.ContextMenuStrip();
            
            // License status display
            var licenseStatus = new System.Windows.Forms.ToolStripMenuItem(
                _licenseService != null && _licenseService.IsActivated(_settings) ? "✓ License Activated" : "Demo Version")
            {
                Enabled = false
            };
            menu.Items.Add(licenseStatus);
            
            if (_licenseService == null || !_licenseService.IsActivated(_settings))
            {
                var getLicenseMenuItem = new System.Windows.Forms.ToolStripMenuItem("Get a License");
                getLicenseMenuItem.Click += (_, __) => OpenLicensePage();
                menu.Items.Add(getLicenseMenuItem);
                
                var activateMenuItem = new System.Windows.Forms.ToolStripMenuItem("Activate Software");
                activateMenuItem.Click += (_, __) => OpenActivation();
                menu.Items.Add(activateMenuItem);
                
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            }
            
            var toggleMenuItem = new System.Windows.Forms.ToolStripMenuItem("Show/Hide Overlay");
            toggleMenuItem.Click += (_, __) => ToggleOverlay();
            menu.Items.Add(toggleMenuItem);
            
            var settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem("Settings");
            settingsMenuItem.Click += (_, __) => OpenSettings();
            menu.Items.Add(settingsMenuItem);
            
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            
            var exitMenuItem = new System.Windows.Forms.ToolStripMenuItem("Exit");
            exitMenuItem.Click += (_, __) => RequestExit();
            menu.Items.Add(exitMenuItem);
            
            _tray.ContextMenuStrip = menu;
        }

        /// <summary>
        /// When not activated, the exit prompt is shown modally before Shutdown; a failure to show
        /// it is logged and exit continues.
        /// </summary>
        private void RequestExit()
        {
            // Show exit prompt if license is not activated
            if (_licenseService != null && _settings != null && !_licenseService.IsActivated(_settings))
            {
                try
                {
                    var exitPrompt = new ExitLicensePromptWindow();
                    exitPrompt.ShowDialog();
                }
                catch (Exception ex)
                {
                    _logger?.LogError("App.RequestExit (Exit Prompt)", ex);
                }
            }
            
            // Shutdown the application
            Shutdown();
        }

        /// <summary>
        /// Flips the WS_EX_TRANSPARENT bit on the overlay. With the bit set, mouse input passes
        /// through the window; with it cleared, the window receives clicks.
        /// </summary>
        private void ToggleClickThrough()
        {
            if (_overlay is null)
            {
                return;
            }
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_overlay).Handle;
            var exStyle = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
            if ((exStyle & Win32.WS_EX_TRANSPARENT) != 0)
            {
                // remove click-through
                Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle & ~Win32.WS_EX_TRANSPARENT);
            }
            else
            {
                Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle | Win32.WS_EX_TRANSPARENT);
            }
        }

        /// <summary>
        /// Checks if another instance of the application is already running
        /// </summary>
        private bool IsAnotherInstanceRunning()
        {
            try
            {
                // Any other process with the same executable name counts as a running copy, and
                // any error counts as none running.
                var currentProcess = Process.GetCurrentProcess();
                var processName = currentProcess.ProcessName;
                var currentProcessId = currentProcess.Id;

                // The list includes this process as well, which is why each entry's Id is compared
                // with the current one.
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    if (process.Id != currentProcessId)
                    {
                        // Found another process with the same name
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Brings the existing instance of the application to foreground
        /// </summary>
        private void BringExistingInstanceToFront()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var currentProcessName = currentProcess.ProcessName;
                var currentProcessId = currentProcess.Id;

                // First, try to find window via process
                IntPtr targetHwnd = IntPtr.Zero;
                // First pass: MainWindowHandle of another process with the same name. Refresh is
                // called because the Process object caches this value.
                var processes = Process.GetProcessesByName(currentProcessName);
                
                foreach (var process in processes)
                {
                    if (process.Id != currentProcessId)
                    {
                        try
                        {
                            // Refresh process info to get MainWindowHandle
                            process.Refresh();
                            if (process.MainWindowHandle != IntPtr.Zero)
                            {
                                targetHwnd = process.MainWindowHandle;
                                break;
                            }
                        }
                        catch
                        {
                            // Process might have exited, continue to next
                        }
                    }
                }

                // If MainWindowHandle didn't work, try enumerating windows
                if (targetHwnd == IntPtr.Zero)
                {
                    // Enumerate windows to find ones that might belong to the other process
                    Win32.EnumWindows((hWnd, lParam) =>
                    {
                        Win32.GetWindowThreadProcessId(hWnd, out uint windowProcessId);
                        
                        if (windowProcessId != currentProcessId)
                        {
                            try
                            {
                                var windowProcess = Process.GetProcessById((int)windowProcessId);
                                if (windowProcess.ProcessName == currentProcessName)
                                {
                                    var windowText = new System.Text.StringBuilder(256);
                                    // Titles longer than the 256-character buffer are cut off,
                                    // which is enough for the substring checks below.
                                    Win32.GetWindowText(hWnd, windowText, 256);
                                    
                                    // Look for our application's windows
                                    var title = windowText.ToString();
                                    if (title.Contains("CrosshairOverlay") || 
                                        title.Contains("Crosshair") ||
                                        title.Contains("Settings") ||
                                        title.Contains("Activate"))
                                    {
                                        targetHwnd = hWnd;
                                        // Returning false from the callback ends EnumWindows; the
                                        // captured targetHwnd holds the match.
                                        return false; // Stop enumeration
                                    }
                                }
                            }
                            catch
                            {
                                // Ignore errors
                            }
                        }
                        return true; // Continue enumeration
                    }, IntPtr.Zero);
                }

                // Bring the window to front
                if (targetHwnd != IntPtr.Zero)
                {
                    // SW_RESTORE brings back a minimised window before the foreground and z-order
                    // calls are made.
                    Win32.ShowWindow(targetHwnd, Win32.SW_RESTORE);
                    Win32.SetForegroundWindow(targetHwnd);
                    Win32.BringWindowToTop(targetHwnd);
                }
            }
            catch
            {
                // Ignore errors when trying to bring window to front
            }
        }

        /// <summary>
        /// Order matters here. The mutex is released first, so a new launch is no longer blocked
        /// while the exit prompt is open. The prompt follows, and the tray icon is removed last.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Release mutex when application exits
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that case is
                // swallowed so exit still continues.
                _instanceMutex?.ReleaseMutex();
            }
            catch
            {
                // Ignore errors when releasing mutex
            }
            _instanceMutex?.Dispose();
            _instanceMutex = null;

            // Show exit prompt if license is not activated
            if (_licenseService != null && _settings != null && !_licenseService.IsActivated(_settings))
            {
                try
                {
                    var exitPrompt = new ExitLicensePromptWindow();
                    // Use ShowDialog to block exit until user makes a choice
                    exitPrompt.ShowDialog();
                }
                catch (Exception ex)
                {
                    _logger?.LogError("App.OnExit (Exit Prompt)", ex);
                    // Continue with exit even if prompt fails
                }
            }

            // Cleanup
            if (_tray is not null)
            {
                // Hiding before Dispose removes the icon from the notification area immediately
                // instead of leaving it until the mouse passes over it.
                _tray.Visible = false;
                _tray.Dispose();
            }
            base.OnExit(e);
        }
    }
}
