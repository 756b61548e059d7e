/*
 * Window theme choices; the settings window treats anything but Dark as light.
 */
namespace CrosshairOverlay.App.Models
{
    public enum AppTheme
    {
        Dark,
        Light
    }
}
