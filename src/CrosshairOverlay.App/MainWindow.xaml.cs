/*
 * Hosts the crosshair in an overlay window. Once loaded, it gives itself click-through,
 * tool-window and non-activating extended styles, makes itself topmost, draws through
 * CrosshairRenderer onto RootCanvas, and redraws on resize or new settings. A global Ctrl+Alt+F8
 * hotkey, received through a hook on the window's messages, toggles visibility. While visible, a
 * 100 ms DispatcherTimer keeps reasserting topmost; App pauses it with LowerOverlayForDialogs and
 * resumes it with RestoreOverlayToTopmost around its dialogs.
 */
using System;
using System.Windows;
using CrosshairOverlay.App.Interop;
using CrosshairOverlay.App.Models;
using CrosshairOverlay.App.Rendering;

namespace CrosshairOverlay.App
{
    public partial class MainWindow : Window
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// The id passed to RegisterHotKey; WndProc compares it with wParam to recognise this
        /// hotkey.
        /// </summary>
        private const int HOTKEY_ID_TOGGLE = 0x0001;
        private readonly CrosshairRenderer _renderer = new();
        private CrosshairSettings _settings;
        private System.Windows.Threading.DispatcherTimer? _positionTimer;

        public MainWindow() : this(null)
        {
        }

        /// <summary>
        /// A null argument falls back to default settings, so _settings is never null.
        /// </summary>
        public MainWindow(CrosshairSettings? settings)
        {
            InitializeComponent();
            _settings = settings ?? CrosshairSettings.CreateDefault();
        }

        /// <summary>
        /// Runs once the window has a handle, which the style changes, the message hook and the
        /// hotkey registration all need.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MakeWindowClickThrough();
            RenderCrosshair();
            SizeChanged += (_, __) => RenderCrosshair();
            // Starting and stopping the timer with visibility means a hidden overlay does no
            // periodic work.
            IsVisibleChanged += (_, __) => 
            {
                if (IsVisible) 
                {
                    EnsureWindowPosition();
                    StartPositionTimer();
                }
                else
                {
                    StopPositionTimer();
                }
            };
            
            // Add window message hook for hotkey
            var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
            // The hook is required because WM_HOTKEY is posted to the window that registered the
            // hotkey, and WPF does not raise an event for it.
            source.AddHook(WndProc);
            
            // The return value of RegisterHotKey is not checked. If the combination cannot be
            // registered, the hotkey simply never arrives.
            RegisterHotkey();
            
            // Ensure window stays on top after initial show
            if (IsVisible)
            {
                StartPositionTimer();
            }
        }

        private void MakeWindowClickThrough()
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var hwnd = helper.Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Make window click-through, layered, tool window and non-activating
            var exStyle = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
            // WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input pass through to the
            // windows below. WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab,
            // and the no-activate bit keeps clicks from taking focus.
            exStyle |= Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW | 0x08000000; // WS_EX_NOACTIVATE
            Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, exStyle);
            
            // Ensure topmost using SetWindowPos with HWND_TOPMOST
            Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
        }

        private void RenderCrosshair()
        {
            // The canvas is cleared first so each render starts empty instead of piling shapes on
            // top of the previous ones. It is then sized to the window before drawing.
            RootCanvas.Children.Clear();
            RootCanvas.Width = ActualWidth;
            RootCanvas.Height = ActualHeight;
            _renderer.Render(RootCanvas, _settings);
        }

        public void ApplySettings(CrosshairSettings settings)
        {
            _settings = settings;
            RenderCrosshair();
        }

        /// <summary>
        /// While WS_EX_TRANSPARENT is set, the window receives no mouse input, so dragging only
        /// works after click-through has been removed.
        /// </summary>
        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Allow dragging with left click if not in click-through mode
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void RegisterHotkey()
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            // Register Ctrl+Alt+F8 to toggle visibility (MOD_ALT | MOD_CONTROL)
            Win32.RegisterHotKey(helper.Handle, HOTKEY_ID_TOGGLE, 0x0003, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.F8));
        }

        /// <summary>
        /// Marks only this window's own hotkey id as handled; every other message passes on to WPF
        /// unchanged.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                if (wParam.ToInt32() == HOTKEY_ID_TOGGLE)
                {
                    if (Visibility == Visibility.Visible)
                    {
                        Hide();
                    }
                    else
                    {
                        Show();
                        EnsureWindowPosition();
                    }
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        public void EnsureWindowPosition()
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var hwnd = helper.Handle;
            if (hwnd != IntPtr.Zero)
            {
                // NOMOVE and NOSIZE make the zero coordinates irrelevant, so only the z-order
                // changes, and NOACTIVATE keeps focus where it is.
                Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0,
                    Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
            }
        }

        public void LowerOverlayForDialogs()
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var hwnd = helper.Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Stop keeping the overlay on top while dialogs are open
            StopPositionTimer();
            // The timer is stopped first; otherwise it would put the overlay back on top within
            // 100 ms and cover the dialog.
            Win32.SetWindowPos(hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
        }

        public void RestoreOverlayToTopmost()
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            if (helper.Handle == IntPtr.Zero)
            {
                return;
            }

            EnsureWindowPosition();
            if (IsVisible)
            {
                StartPositionTimer();
            }
        }

        /// <summary>
        /// Stopping first guarantees that at most one timer exists, so repeated starts do not stack
        /// tick handlers.
        /// </summary>
        private void StartPositionTimer()
        {
            StopPositionTimer();
            _positionTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _positionTimer.Tick += (_, __) =>
            {
                if (IsVisible)
                {
                    EnsureWindowPosition();
                }
            };
            _positionTimer.Start();
        }

        private void StopPositionTimer()
        {
            if (_positionTimer is not null)
            {
                _positionTimer.Stop();
                _positionTimer = null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so it cannot tick after the window has closed.
            StopPositionTimer();
            base.OnClosed(e);
        }
    }
}
