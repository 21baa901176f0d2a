/*
 * Switches the app's theme brushes in Application.Current.Resources between a light and a dark
 * palette. "Auto" follows the Windows app theme (AppsUseLightTheme) as it stands when applied. Only
 * the keys the palette names are replaced; the other application resources stay.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace ClipBowl.Services;

/// <summary>Applies the "Auto", "Light" or "Dark" theme to the app's resources.</summary>
public static class ThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Each themed brush key with its light and dark colour.</summary>
    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    {
        ("App.Danger", Color.FromRgb(0xC4, 0x2B, 0x1C), Color.FromRgb(0xFF, 0x6B, 0x60)),
        ("App.Overlay.Dim", Color.FromArgb(0x66, 0x00, 0x00, 0x00), Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
    };

    /// <summary>Sets the theme brushes for <paramref name="mode"/>; any mode but "Light" or "Dark"
    /// counts as "Auto". Call on the UI thread.</summary>
    public static void Apply(string mode)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
            return;
        var dark = mode switch
        {
            "Dark" => true,
            "Light" => false,
            _ => !AppsUseLightTheme(),
        };
        foreach (var (key, light, darkColor) in Palette)
        {
            var brush = new SolidColorBrush(dark ? darkColor : light);
            brush.Freeze();
            resources[key] = brush;
        }
        Log.Info($"Theme applied: {mode} ({(dark ? "dark" : "light")}).");
    }

    /// <summary>The Windows app theme; light when the value is missing or unreadable.</summary>
    private static bool AppsUseLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception ex)
        {
            Log.Warn("ThemeService: could not read the Windows app theme", ex);
            return true;
        }
    }
}
