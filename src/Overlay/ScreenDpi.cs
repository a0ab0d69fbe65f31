/*
 * Gets the DPI scale of the monitor that holds a physical screen point, which callers use to turn
 * cursor pixels into WPF units.
 */
using System;
using System.Runtime.InteropServices;

namespace PhotoshopSlider.Overlay;

/// <summary>スクリーン物理座標が属するモニタの DPI スケールを取得する</summary>
internal static class ScreenDpi
{
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    public static double ScaleAtPoint(int x, int y)
    {
        try
        {
            // A point outside every monitor maps to the nearest one.
            var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
            // A zero HRESULT means success. Scale is effective DPI over 96, so 144 DPI gives 1.5.
            // Only the horizontal DPI is used.
            if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0)
                return dpiX / 96.0;
        }
        catch { /* 取得失敗時は等倍 */ }
        // Also reached when the call throws, for example when Shcore.dll or its export is
        // unavailable.
        return 1.0;
    }

    internal struct POINT
    {
        public int X;
        public int Y;
    }
}
