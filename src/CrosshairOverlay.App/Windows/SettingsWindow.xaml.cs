/*
 * Edits one CrosshairSettings object in place and raises SettingsChanged with it after every edit.
 * Controls are filled from the settings, then all hooked to one handler that copies every control
 * value back. Swatch buttons and the color dialog change only the color; a new dialog color joins
 * the saved list and rebuilds the swatches. Window colors follow Theme.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using CrosshairOverlay.App.Interop;
using CrosshairOverlay.App.Models;

namespace CrosshairOverlay.App.Windows
{
    public partial class SettingsWindow : Window
    {
        private readonly CrosshairSettings _settings;

        public event Action<CrosshairSettings>? SettingsChanged;

        public SettingsWindow(CrosshairSettings settings)
        {
            InitializeComponent();
            _settings = settings;

            // Set icon from main window (like MainWindow does it)
            try 
            { 
                // With no main window, the null-conditional yields null, leaving this window
                // without an icon.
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

            // Show the current values before listening, so that filling the controls saves nothing
            ShapeBox.ItemsSource = Enum.GetValues<CrosshairShape>();
            ShapeBox.SelectedItem = _settings.Shape;
            SizeSlider.Value = _settings.Size;
            ThicknessSlider.Value = _settings.Thickness;
            GapSlider.Value = _settings.Gap;
            ThemeBox.ItemsSource = Enum.GetValues<AppTheme>();
            ThemeBox.SelectedItem = _settings.Theme;
            BuildSwatches();
            ApplyTheme();

            ShapeBox.SelectionChanged += OnControlChanged;
            SizeSlider.ValueChanged += OnControlChanged;
            ThicknessSlider.ValueChanged += OnControlChanged;
            GapSlider.ValueChanged += OnControlChanged;
            ThemeBox.SelectionChanged += OnControlChanged;
        }

        /// <summary>
        /// Shared by the combo boxes' SelectionChanged and the sliders' ValueChanged; both event
        /// argument types derive from RoutedEventArgs, so one signature fits.
        /// </summary>
        private void OnControlChanged(object sender, RoutedEventArgs e)
        {
            // Each event rewrites all five fields from the controls, not only the one that
            // changed; Color is left alone, so a picked swatch survives.
            _settings.Shape = (CrosshairShape)ShapeBox.SelectedItem;
            _settings.Size = SizeSlider.Value;
            _settings.Thickness = ThicknessSlider.Value;
            _settings.Gap = GapSlider.Value;
            _settings.Theme = (AppTheme)ThemeBox.SelectedItem;
            // Rerun here so switching the theme box recolors the window at once.
            ApplyTheme();
            SettingsChanged?.Invoke(_settings);
        }

        private void BuildSwatches()
        {
            // Cleared first so a rebuild after adding a color does not duplicate existing buttons.
            SwatchPanel.Children.Clear();
            foreach (var color in _settings.SavedColors)
            {
                var swatch = new Button
                {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 6, 6),
                    Background = new SolidColorBrush(color),
                    ToolTip = color.ToString()
                };
                // Each button's lambda captures its own loop color; a click sets only Color and
                // notifies, without rebuilding swatches.
                swatch.Click += (_, __) =>
                {
                    _settings.Color = color;
                    SettingsChanged?.Invoke(_settings);
                };
                SwatchPanel.Children.Add(swatch);
            }
        }

        private void OnCustomColor(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.ColorDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // FromRgb makes the color fully opaque, dropping the dialog color's alpha.
            var color = System.Windows.Media.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            _settings.Color = color;
            // A color already in the list, say one picked twice, is applied but not re-added, so
            // the swatch row stays unchanged.
            if (!_settings.SavedColors.Contains(color))
            {
                _settings.SavedColors.Add(color);
                BuildSwatches();
            }
            SettingsChanged?.Invoke(_settings);
        }

        private void ApplyTheme()
        {
            var dark = _settings.Theme == AppTheme.Dark;
            Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(dark ? "#0E0F13" : "#FFFFFF")!;
            Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(dark ? "#EDEDED" : "#000000")!;
        }
    }
}
