namespace ZalveRio.Controls;

/// <summary>
/// Scales logical pixels by the screen's DPI over 96, since Mono's Windows Forms lacks
/// Control.LogicalToDeviceUnits.
/// </summary>
public class ScaledControl : Control
{
    private static readonly float DeviceScale = ScreenDpi() / 96f;

    protected new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceScale);

    private static float ScreenDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return graphics.DpiX;
    }
}
