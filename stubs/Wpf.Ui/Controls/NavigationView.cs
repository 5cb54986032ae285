// Stand-in for WPF-UI's NavigationView: a menu pane that lists its MenuItems and raises ItemInvoked
// with the NavigationViewItem the user clicked.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class NavigationView : Control
{
    static NavigationView() => DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));

    public NavigationView() => AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));

    public IList MenuItems { get; } = new ObservableCollection<object>();

    public event EventHandler<NavigationViewItem>? ItemInvoked;

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not NavigationViewItem item || !MenuItems.Contains(item)) return;
        foreach (var other in MenuItems.OfType<NavigationViewItem>()) other.IsActive = ReferenceEquals(other, item);
        ItemInvoked?.Invoke(this, item);
    }
}

public class NavigationViewItem : ButtonBase
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    static NavigationViewItem() => DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));

    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>Marks the item of the page on show; set on click, and by the window when it switches page itself.</summary>
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
}
