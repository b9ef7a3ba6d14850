/*
 * Fixed palette for the diff panes. Modified, left-only and right-only rows each have a background
 * color and a stronger marker color. RowBack and Marker pick between these by DiffKind, and both
 * fall back to the plain Background for any other kind. Every value is a static readonly field, so
 * the colors are set once and shared by all callers.
 */
using System.Drawing;

namespace ZalveRio.Controls;

/// <summary>Colors used by the diff panes.</summary>
internal static class DiffColors
{
    public static readonly Color Text = Color.Black;
    public static readonly Color Background = Color.White;
    public static readonly Color Filler = Color.FromArgb(238, 238, 238);

    /// <summary>
    /// Each kind gets a pale row background and a more saturated marker of the same hue.
    /// </summary>
    public static readonly Color ModifiedBack = Color.FromArgb(255, 244, 214);
    public static readonly Color ModifiedInline = Color.FromArgb(255, 196, 110);
    public static readonly Color LeftOnlyBack = Color.FromArgb(255, 226, 226);
    public static readonly Color RightOnlyBack = Color.FromArgb(222, 244, 222);
    public static readonly Color ModifiedMarker = Color.FromArgb(230, 150, 40);
    public static readonly Color LeftOnlyMarker = Color.FromArgb(215, 75, 75);
    public static readonly Color RightOnlyMarker = Color.FromArgb(60, 160, 60);

    public static readonly Color GutterBack = Color.FromArgb(246, 246, 246);
    public static readonly Color GutterText = Color.FromArgb(140, 140, 140);
    public static readonly Color GutterBorder = Color.FromArgb(225, 225, 225);
    public static readonly Color Selection = Color.FromArgb(173, 214, 255);
    public static readonly Color InactiveSelection = Color.FromArgb(218, 218, 218);

    public static readonly Color GapSeparator = Color.FromArgb(150, 150, 150);
    public static readonly Color CurrentBlockBorder = Color.FromArgb(50, 90, 210);

    /// <summary>
    /// An Equal row, or any kind not listed below, gets the plain Background, so only changed rows
    /// are tinted.
    /// </summary>
    public static Color RowBack(Diff.DiffKind kind) => kind switch
    {
        Diff.DiffKind.Modified => ModifiedBack,
        Diff.DiffKind.LeftOnly => LeftOnlyBack,
        Diff.DiffKind.RightOnly => RightOnlyBack,
        _ => Background,
    };

    /// <summary>Color of the marker for a row of the given kind.</summary>
    public static Color Marker(Diff.DiffKind kind) => kind switch
    {
        Diff.DiffKind.Modified => ModifiedMarker,
        Diff.DiffKind.LeftOnly => LeftOnlyMarker,
        Diff.DiffKind.RightOnly => RightOnlyMarker,
        _ => Background,
    };
}
