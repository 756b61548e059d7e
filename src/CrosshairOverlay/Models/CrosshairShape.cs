/*
 * Crosshair shape choices, listed in the settings window's shape box.
 */
namespace CrosshairOverlay.App.Models
{
    public enum CrosshairShape
    {
        Cross,
        Dot
    }
}
