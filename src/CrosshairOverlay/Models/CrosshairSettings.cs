/*
 * Holds the user's crosshair appearance, theme, saved colours and activation state. CreateDefault
 * returns a lime cross with size 12, thickness 2 and gap 4, a dark theme, and five saved colours.
 * CrosshairRenderer reads Size as a dot's diameter or as a cross arm's length.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CrosshairOverlay.App.Models
{
    public sealed class CrosshairSettings
    {
        public CrosshairShape Shape { get; set; }
        public double Size { get; set; }
        public double Thickness { get; set; }
        public double Gap { get; set; }
        public System.Windows.Media.Color Color { get; set; }
        /// <summary>
        /// The list starts empty, so it is never null after construction. CreateDefault replaces it
        /// with its own list.
        /// </summary>
        public List<System.Windows.Media.Color> SavedColors { get; set; } = new List<System.Windows.Media.Color>();
        public AppTheme Theme { get; set; }
        
        // Activation
        public string? ActivationKey { get; set; }
        /// <summary>
        /// LicenseService.IsActivated treats this flag as necessary but not sufficient: it also
        /// requires ActivationKey to pass full validation.
        /// </summary>
        public bool IsActivated { get; set; }

        public static CrosshairSettings CreateDefault()
        {
            return new CrosshairSettings
            {
                Shape = CrosshairShape.Cross,
                Size = 12.0,
                Thickness = 2.0,
                Gap = 4.0,
                Color = System.Windows.Media.Colors.Lime,
                Theme = AppTheme.Dark,
                SavedColors = new List<System.Windows.Media.Color>
                {
                    System.Windows.Media.Colors.Lime,
                    System.Windows.Media.Colors.Red,
                    System.Windows.Media.Colors.Cyan,
                    System.Windows.Media.Colors.Magenta,
                    System.Windows.Media.Colors.Yellow
                }
            };
        }

    }
}
