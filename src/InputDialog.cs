/*
 * Builds a small modal window in code with a prompt, one text box and OK/Cancel buttons, themed
 * from application resources when they exist. Ask creates it, picks an owner or centres it on
 * screen, shows it modally and turns the result into trimmed text or null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>单行输入框（如给模板起名）。取消返回 null。</summary>
    public class InputDialog : Window
    {
        readonly TextBox _box;

        InputDialog(string title, string prompt, string initial)
        {
            var app = Application.Current;
            // TryFindResource yields null when a key is missing, so each colour falls back to a
            // fixed brush; the null-conditional call also covers Application.Current being null.
            var fg = (Brush)app?.TryFindResource("TextPrimaryBrush") ?? Brushes.Black;
            var card = (Brush)app?.TryFindResource("CardBgBrush") ?? Brushes.White;
            var windowBg = (Brush)app?.TryFindResource("WindowBgBrush") ?? Brushes.White;
            Title = title; Width = 420; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Background = windowBg;
            var border = new Border { Background = card, CornerRadius = new CornerRadius(10), Margin = new Thickness(16), Padding = new Thickness(16, 10, 16, 12) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Foreground = fg, Margin = new Thickness(0, 0, 0, 10) });
            _box = new TextBox { Text = initial ?? "", Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
            panel.Children.Add(_box);
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault lets Enter trigger OK, and IsCancel lets Esc close the dialog without
            // setting DialogResult, so ShowDialog returns false and Ask returns null.
            var ok = new Button { Content = L("s.Ok"), Width = 88, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = L("s.Cancel"), Width = 88, Height = 32, IsCancel = true };
            ok.Style = (Style)app?.TryFindResource("BtnPrimary"); cancel.Style = (Style)app?.TryFindResource("BtnOutline");
            // Setting DialogResult on a modal window closes it, which is how OK ends ShowDialog
            // with true.
            ok.Click += delegate { DialogResult = true; };
            row.Children.Add(ok); row.Children.Add(cancel);
            panel.Children.Add(row);
            border.Child = panel; Content = border;
            // Focusing and selecting all after load lets the user replace the initial text just by
            // typing.
            Loaded += delegate { _box.Focus(); _box.SelectAll(); };
        }

        /// <summary>弹出输入框；确定返回去掉首尾空白的文字，取消或关窗返回 null。owner 可为 null。</summary>
        public static string Ask(Window owner, string title, string prompt, string initial)
        {
            var d = new InputDialog(title, prompt, initial);
            // WPF refuses an owner that has never been shown.
            if (owner != null && owner.IsVisible) d.Owner = owner;
            else d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return d.ShowDialog() == true ? d._box.Text.Trim() : null;
        }

        static string L(string key)
        {
            // A missing or non-string resource returns the key itself, so buttons still get some
            // caption.
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }
    }
}
