// Stand-in for WPF-UI's Wpf.Ui.Appearance: keeps the theme it was given and gives the stand-in's own templates a light
// or dark surface and text brush; the app swaps its own theme dictionaries.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light }

public static class ApplicationThemeManager
{
    private static ApplicationTheme _theme = ApplicationTheme.Unknown;

    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        _theme = applicationTheme;
        // Themes/Generic.xaml takes these keys by DynamicResource, so an open dialog redraws too.
        var resources = Application.Current?.Resources;
        if (resources == null) return;
        bool dark = applicationTheme == ApplicationTheme.Dark;
        resources["ApplicationBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White);
        resources["TextFillColorPrimaryBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B));
    }

    public static ApplicationTheme GetAppTheme() => _theme;
}
