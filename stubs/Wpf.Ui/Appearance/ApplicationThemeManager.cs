// Stand-in for WPF-UI's Wpf.Ui.Appearance: keeps the theme it was given; the app swaps its own theme dictionaries.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light }

public static class ApplicationThemeManager
{
    private static ApplicationTheme _theme = ApplicationTheme.Unknown;

    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        => _theme = applicationTheme;

    public static ApplicationTheme GetAppTheme() => _theme;
}
