/*
 * Builds a modal close prompt in code: a message, a warning shown only while busy, a keep-in-tray
 * button, an exit button and a remember checkbox. Brushes and button styles come from application
 * resources, with plain brush fallbacks. Show either returns the test Override's answer or shows
 * the dialog, turning any close without a button click into a cancelled result. A button click
 * sets Choice and DialogResult, which closes the dialog, and Remember is read afterward into the
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>关窗时的三岔路口：缩到托盘 / 退出程序 / 取消。</summary>
    public class ClosePromptWindow : Window
    {
        readonly CheckBox _remember;

        TextBlock _body, _warn;
        internal Button KeepButton, ExitButton;
        internal string BodyLine => _body?.Text;
        internal string WarnLine => _warn != null && _warn.Visibility == Visibility.Visible ? _warn.Text : "";
        /// <summary>
        /// Starts as Ask and only a button click changes it, so Ask after closing means no choice
        /// was made.
        /// </summary>
        public CloseBehavior Choice { get; private set; }

        public ClosePromptWindow(bool busy)
        {
            var app = Application.Current;
            // A missing resource gives null, which the cast passes to the fallback brush.
            var fg = (Brush)app.TryFindResource("TextPrimaryBrush") ?? Brushes.Black;
            var sub = (Brush)app.TryFindResource("TextSecondaryBrush") ?? Brushes.Gray;
            var bg = (Brush)app.TryFindResource("WindowBgBrush") ?? Brushes.White;
            Title = L("s.ClosePromptTitle");
            Width = 470; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            Background = bg;

            var grid = new Grid { Margin = new Thickness(18, 16, 18, 16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _body = new TextBlock { Text = L("s.ClosePromptBody"), Foreground = fg, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_body, 0); grid.Children.Add(_body);

            // When not busy the warning is collapsed so it takes no space, and WarnLine then
            // reports an empty string.
            _warn = new TextBlock { Text = busy ? L("s.ClosePromptBusy") : "", Foreground = sub, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Visibility = busy ? Visibility.Visible : Visibility.Collapsed };
            Grid.SetRow(_warn, 1); grid.Children.Add(_warn);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            // IsDefault makes Enter choose keep-in-tray, and Loaded gives this button focus.
            var keep = new Button { Content = L("s.CloseMinimizeBtn"), MinWidth = 118, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var exit = new Button { Content = L("s.CloseExitApp"), MinWidth = 96, Height = 30 };
            keep.Style = (Style)app.TryFindResource("BtnPrimary");
            exit.Style = (Style)app.TryFindResource("BtnOutline");
            KeepButton = keep; ExitButton = exit;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            keep.Click += (s, e) => { Choice = CloseBehavior.Minimize; DialogResult = true; };
            exit.Click += (s, e) => { Choice = CloseBehavior.Exit; DialogResult = true; };
            panel.Children.Add(keep); panel.Children.Add(exit);
            Grid.SetRow(panel, 2); grid.Children.Add(panel);

            var cb = new CheckBox { Content = L("s.CloseRemember"), FontSize = 12.5, Foreground = sub, Margin = new Thickness(0, 14, 0, 0), IsChecked = false };
            _remember = cb;
            // The row index is set before the fourth row exists; the grid resolves rows at layout,
            // by which time the row has been added.
            Grid.SetRow(cb, 3);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(cb);

            Content = grid;
            Choice = CloseBehavior.Ask;
            Loaded += (s, e) => keep.Focus();
        }

        public bool Remember => _remember?.IsChecked ?? false;

        internal CheckBox RememberBox => _remember;

        static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        // 测试专用：拼出提示正文，忙的时候附上正在打印的警告。
        internal static string BodyText(bool busy)
            => L("s.ClosePromptBody") + (busy ? "\n" + L("s.ClosePromptBusy") : "");

        // 测试替身：非空时不弹窗，直接采用它给出的结果；它返回 null 视为取消。
        internal static System.Func<bool, ClosePromptResult> Override;

        public static ClosePromptResult Show(Window owner, bool busy)
        {
            var o = Override;
            if (o != null) return o(busy) ?? ClosePromptResult.Cancel();
            var d = new ClosePromptWindow(busy);
            // With no visible owner, for example while the main window sits in the tray, the
            // dialog opens unowned.
            if (owner != null && owner.IsVisible) d.Owner = owner;
            var ok = d.ShowDialog();
            // Closing by the title-bar button leaves DialogResult unset, so ShowDialog returns
            // false; that and a leftover Ask both become Cancel.
            if (ok != true || d.Choice == CloseBehavior.Ask) return ClosePromptResult.Cancel();
            return new ClosePromptResult { Choice = d.Choice, Remember = d.Remember };
        }
    }

    /// <summary>关窗提示的结果。Cancelled 时 Choice 无意义。</summary>
    public sealed class ClosePromptResult
    {
        public CloseBehavior Choice;
        public bool Remember;
        public bool Cancelled;
        /// <summary>
        /// A cancelled result has Choice Ask and Remember false.
        /// </summary>
        public static ClosePromptResult Cancel() => new ClosePromptResult { Choice = CloseBehavior.Ask, Cancelled = true };
    }
}
