using Avalonia.Media;

namespace LorroNo.Launcher.UI;

/// <summary>Couleurs et police du launcher.</summary>
internal static class LauncherSkin
{
    /// <summary>
    /// Values are 0xAARRGGBB. The leading FF makes each colour fully opaque.
    /// </summary>
    public static Color Of(uint argb) => Color.FromUInt32(argb);

    public static readonly FontFamily Title = new("fonts:Inter#Inter");
    public static readonly Color BaseText = Of(0xFFF3E6C8);
    public static readonly Color GoldBorder = Of(0xFFC9A227);
    public static readonly Color CardFill = Of(0xFF1E120A);
}
