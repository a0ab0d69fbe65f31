/*
 * Contract for a colour overlay that is shown at screen coordinates with an RGB colour.
 */
namespace PhotoshopSlider.Overlay;

public interface IColorOverlay
{
    void ShowAt(int r, int g, int b, int screenX, int screenY);
    void Hide();
    (int r, int g, int b) GetCurrentRgb();
}
