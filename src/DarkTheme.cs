/*
 * Holds the client's colours as static readonly fields shared across controls; DarkButton, for
 * one, reads its default fills and border and its disabled colours from here.
 */
namespace VPNClient;

using System.Drawing;

/// <summary>The client's dark palette.</summary>
internal static class DarkTheme
{
    /// <summary>
    /// DarkButton clears to AppBg when it has no parent, and uses InnerBg, CardBorder and
    /// TextSecondary for its disabled fill, border and text.
    /// </summary>
    public static readonly Color AppBg = Color.FromArgb(17, 20, 27);
    public static readonly Color InnerBg = Color.FromArgb(22, 26, 35);
    public static readonly Color CardBgAlt = Color.FromArgb(33, 38, 50);
    public static readonly Color CardBorder = Color.FromArgb(48, 55, 71);
    public static readonly Color InputBg = Color.FromArgb(40, 46, 60);
    public static readonly Color Primary = Color.FromArgb(37, 132, 235);
    public static readonly Color PrimaryHover = Color.FromArgb(66, 153, 245);
    public static readonly Color PrimarySoft = Color.FromArgb(28, 102, 184);
    public static readonly Color TextOnAccent = Color.White;
    public static readonly Color TextPrimary = Color.FromArgb(232, 236, 243);
    public static readonly Color TextSecondary = Color.FromArgb(150, 160, 178);
    public static readonly Color Warning = Color.FromArgb(240, 180, 60);
    public static readonly Color Danger = Color.FromArgb(235, 87, 87);
}
