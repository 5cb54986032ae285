// Stand-in for WPF-UI: the enums the app uses (SymbolRegular values are code points of the icon font Windows ships:
// Segoe Fluent Icons, and Segoe MDL2 Assets where that is missing).
namespace Wpf.Ui.Controls;

public enum ContentDialogResult { None, Primary, Secondary }

public enum ControlAppearance { Info = 2, Danger = 5, Success = 6 }

public enum WindowBackdropType { None = 0, Mica = 2 }

public enum SymbolRegular
{
    CheckmarkCircle24 = 0xE930,
    Edit16 = 0xE70F,
    ErrorCircle24 = 0xE783,
    History24 = 0xE81C,
    Info24 = 0xE946,
    Print24 = 0xE749,
    Settings24 = 0xE713,
}
