// Stand-in for WPF-UI's Snackbar: Show() puts the message into its SnackbarPresenter for Timeout.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's SnackbarPresenter keeps a queue and shows snackbars one after another. Here it is a
/// bare ContentPresenter with no queue, so Show writes straight into its Content.
/// </summary>
public class SnackbarPresenter : ContentPresenter
{
}

public class Snackbar : ContentControl
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Snackbar), new PropertyMetadata(ControlAppearance.Info));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty IsCloseButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsCloseButtonEnabled), typeof(bool), typeof(Snackbar), new PropertyMetadata(true));

    static Snackbar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));

    private readonly SnackbarPresenter _presenter;
    private DispatcherTimer? _timer;

    public Snackbar(SnackbarPresenter presenter) => _presenter = presenter;

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public bool IsCloseButtonEnabled { get => (bool)GetValue(IsCloseButtonEnabledProperty); set => SetValue(IsCloseButtonEnabledProperty, value); }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

    // A newer snackbar replaces the one on show.
    public virtual void Show()
    {
        _presenter.Content = this;
        _timer = new DispatcherTimer { Interval = Timeout };
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    private void Close()
    {
        _timer?.Stop();
        if (ReferenceEquals(_presenter.Content, this)) _presenter.Content = null;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Primitives.ButtonBase close)
            close.Click += (_, _) => Close();
    }
}
