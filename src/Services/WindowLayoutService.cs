/*
 * Computes window placement within a screen's working area: CalculateInitial centers a preferred
 * size, and ClampToWorkingArea pulls existing bounds back inside. Both share the same steps. An
 * unusable area is replaced by the system work area, and a 12-unit margin is taken from each side,
 * with floors of 320 by 300. The minimum size is the smaller of 820 by 520 and the usable size.
 */
using System;
using System.Windows;

namespace ZalriTia.Services;

/// <summary>
/// Berechnet DPI-sichere Fenstergrößen anhand der WPF-Arbeitsfläche.
/// </summary>
public static class WindowLayoutService
{
    private const double PreferredMinWidth = 820;
    private const double PreferredMinHeight = 520;
    private const double EdgeMargin = 12;

    public static WindowLayoutResult CalculateInitial(
        Rect workingArea,
        double preferredWidth = 1280,
        double preferredHeight = 800)
    {
        var area = EnsureValidArea(workingArea);
        // Example: a 1366 by 728 area gives 1342 by 704 usable, so a 1280 by 800 request becomes
        // 1280 by 704, placed 43 and 12 from the area's corner.
        var usableWidth = Math.Max(320, area.Width - EdgeMargin * 2);
        var usableHeight = Math.Max(300, area.Height - EdgeMargin * 2);

        var minWidth = Math.Min(PreferredMinWidth, usableWidth);
        var minHeight = Math.Min(PreferredMinHeight, usableHeight);
        var width = Math.Clamp(preferredWidth, minWidth, usableWidth);
        var height = Math.Clamp(preferredHeight, minHeight, usableHeight);

        return new WindowLayoutResult(
            area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2,
            width,
            height,
            minWidth,
            minHeight);
    }

    public static WindowLayoutResult ClampToWorkingArea(Rect workingArea, Rect currentBounds)
    {
        var area = EnsureValidArea(workingArea);
        var usableWidth = Math.Max(320, area.Width - EdgeMargin * 2);
        var usableHeight = Math.Max(300, area.Height - EdgeMargin * 2);

        var minWidth = Math.Min(PreferredMinWidth, usableWidth);
        var minHeight = Math.Min(PreferredMinHeight, usableHeight);
        var width = Math.Clamp(currentBounds.Width, minWidth, usableWidth);
        var height = Math.Clamp(currentBounds.Height, minHeight, usableHeight);
        // Width never exceeds the area's width for an area that passed EnsureValidArea, so
        // area.Right minus width stays at or above area.Left and Clamp gets a valid range.
        var left = Math.Clamp(currentBounds.Left, area.Left, area.Right - width);
        var top = Math.Clamp(currentBounds.Top, area.Top, area.Bottom - height);

        return new WindowLayoutResult(left, top, width, height, minWidth, minHeight);
    }

    private static Rect EnsureValidArea(Rect workingArea)
    {
        // NaN or infinite values and areas smaller than 320 by 300 are replaced by the primary
        // screen's work area.
        if (workingArea.Width < 320
            || workingArea.Height < 300
            || !double.IsFinite(workingArea.Left)
            || !double.IsFinite(workingArea.Top)
            || !double.IsFinite(workingArea.Width)
            || !double.IsFinite(workingArea.Height))
        {
            return SystemParameters.WorkArea;
        }

        return workingArea;
    }
}
