// Stand-in for WPF-UI's ContentDialog: ShowAsync shows the dialog in its ContentDialogHost as a modal overlay
// and completes with the result given to Hide (or is cancelled by the token).
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's ContentDialog raises Opened, Closing and Closed events around showing and hiding. This
/// stub raises none of them, so Hide ends the pending ShowAsync task directly with the result it is
/// given.
/// </summary>
public class ContentDialogHost : ContentControl
{
}

public class ContentDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(ContentDialog), new PropertyMetadata(null));

    public static readonly DependencyProperty DialogWidthProperty = DependencyProperty.Register(
        nameof(DialogWidth), typeof(double), typeof(ContentDialog), new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty DialogHeightProperty = DependencyProperty.Register(
        nameof(DialogHeight), typeof(double), typeof(ContentDialog), new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty DialogMarginProperty = DependencyProperty.Register(
        nameof(DialogMargin), typeof(Thickness), typeof(ContentDialog), new PropertyMetadata(default(Thickness)));

    static ContentDialog() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog), new FrameworkPropertyMetadata(typeof(ContentDialog)));

    private readonly ContentDialogHost _host;
    private TaskCompletionSource<ContentDialogResult>? _pending;
    private readonly List<UIElement> _disabled = new();

    public ContentDialog(ContentDialogHost dialogHost) => _host = dialogHost ?? throw new ArgumentNullException(nameof(dialogHost));

    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public double DialogWidth { get => (double)GetValue(DialogWidthProperty); set => SetValue(DialogWidthProperty, value); }
    public double DialogHeight { get => (double)GetValue(DialogHeightProperty); set => SetValue(DialogHeightProperty, value); }
    public Thickness DialogMargin { get => (Thickness)GetValue(DialogMarginProperty); set => SetValue(DialogMarginProperty, value); }

    // The stand-in draws no footer buttons; the app's dialogs bring their own and hide the footer.
    public bool IsFooterVisible { get; set; } = true;

    public Task<ContentDialogResult> ShowAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<ContentDialogResult>(cancellationToken);
        var tcs = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = tcs;
        _host.Content = this;
        // Modal: the host's siblings take no input while the dialog is open.
        if (_host.Parent is Panel panel)
            foreach (UIElement sibling in panel.Children)
                if (!ReferenceEquals(sibling, _host) && sibling.IsEnabled) { sibling.IsEnabled = false; _disabled.Add(sibling); }
        if (cancellationToken.CanBeCanceled)
        {
            var reg = cancellationToken.Register(() => Dispatcher.InvokeAsync(() => { if (Close(tcs)) tcs.TrySetCanceled(cancellationToken); }));
            tcs.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
        }
        return tcs.Task;
    }

    public virtual void Hide(ContentDialogResult result = ContentDialogResult.None)
    {
        var tcs = _pending;
        if (tcs != null && Close(tcs)) tcs.TrySetResult(result);
    }

    private bool Close(TaskCompletionSource<ContentDialogResult> tcs)
    {
        if (!ReferenceEquals(_pending, tcs)) return false;
        _pending = null;
        foreach (var sibling in _disabled) sibling.IsEnabled = true;
        _disabled.Clear();
        if (ReferenceEquals(_host.Content, this)) _host.Content = null;
        return true;
    }
}
