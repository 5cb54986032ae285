// Stand-in for WPF-UI: the enums the app uses (SymbolRegular values are glyph code points).
namespace Wpf.Ui.Controls;

public enum ContentDialogResult { None, Primary, Secondary }

public enum ControlAppearance { Info = 2, Danger = 5, Success = 6 }

public enum WindowBackdropType { None = 0, Mica = 2 }

public enum SymbolRegular
{
    CheckmarkCircle24 = 0xF299,
    Edit16 = 0xF3DC,
    Edit24 = 0xF3DE,
    ErrorCircle24 = 0xF3F2,
    History24 = 0xF47F,
    Info24 = 0xF4A4,
    Print24 = 0xF5D8,
    Settings24 = 0xF6AA,
}
