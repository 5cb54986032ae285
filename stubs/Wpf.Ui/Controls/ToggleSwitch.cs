// Stand-in for WPF-UI's ToggleSwitch: a ToggleButton with WPF's check box look, so its on/off state shows.
namespace Wpf.Ui.Controls;

public class ToggleSwitch : System.Windows.Controls.CheckBox
{
}
