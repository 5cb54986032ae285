// Stand-in for WPF-UI's ToggleSwitch: a ToggleButton with WPF's own look.
namespace Wpf.Ui.Controls;

public class ToggleSwitch : System.Windows.Controls.Primitives.ToggleButton
{
}
