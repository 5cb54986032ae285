/*
 * Builds in code a small modal dialog that asks for a PDF password and exposes what was typed
 * through Password. The constructor pulls theme brushes and button styles from application
 * resources, falling back to fixed colors. It lays out a hint with the file name, a password box
 * and OK/Cancel buttons in a three-row grid, then focuses the box once the window has loaded. The
 * caller reads Password after ShowDialog returns true, and the dialog keeps nothing once it is
 * gone.
 */
using System.Windows;
using System.Windows.Controls;

namespace BatchPrintCN
{
    /// <summary>Entered PDF password（临时，不保存）。</summary>
    public class PdfPasswordWindow : Window
    {
        readonly PasswordBox _box;
        public PdfPasswordWindow(string fileName, string hint)
        {
            Application app = Application.Current;
            // Each lookup falls back to a fixed brush when the key is missing, so the dialog still
            // renders without the theme dictionary.
            var fg = (System.Windows.Media.Brush)(app.TryFindResource("TextPrimaryBrush") ?? System.Windows.Media.Brushes.Black);
            var sub = (System.Windows.Media.Brush)(app.TryFindResource("TextSecondaryBrush") ?? System.Windows.Media.Brushes.Gray);
            var card = (System.Windows.Media.Brush)(app.TryFindResource("CardBgBrush") ?? System.Windows.Media.Brushes.White);
            var windowBg = (System.Windows.Media.Brush)(app.TryFindResource("WindowBgBrush") ?? System.Windows.Media.Brushes.White);
            Title = GetStr("s.PdfPasswordTitle"); Width = 460; Height = 210;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            ShowInTaskbar = false; Background = windowBg;
            var cardBorder = new System.Windows.Controls.Border { Background = card, CornerRadius = new CornerRadius(10), Margin = new Thickness(16), Padding = new Thickness(16, 10, 16, 12) };
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A null or empty hint is replaced by the localized default text, and the file name
            // always follows on its own line.
            var msg = new TextBlock { Text = (string.IsNullOrEmpty(hint) ? GetStr("s.PdfPasswordHint") : hint) + "\n" + fileName, TextWrapping = TextWrapping.Wrap, Foreground = fg, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(msg, 0); grid.Children.Add(msg);
            _box = new PasswordBox { Margin = new Thickness(0, 0, 0, 14) };
            Grid.SetRow(_box, 1); grid.Children.Add(_box);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = new Button { Content = GetStr("s.Ok"), Width = 88, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = GetStr("s.Cancel"), Width = 88, Height = 32, IsCancel = true };
            // When a style key is absent the lookup yields null and the button keeps the default
            // WPF look.
            ok.Style = (Style)app.TryFindResource("BtnPrimary"); cancel.Style = (Style)app.TryFindResource("BtnOutline");
            // Setting DialogResult closes the modal window; IsDefault and IsCancel let Enter and
            // Escape act as OK and Cancel.
            ok.Click += delegate { DialogResult = true; };
            cancel.Click += delegate { DialogResult = false; };
            row.Children.Add(ok); row.Children.Add(cancel);
            Grid.SetRow(row, 2); grid.Children.Add(row);
            cardBorder.Child = grid; Content = cardBorder;
            Loaded += delegate { _box.Focus(); };
        }
        /// <summary>
        /// The text lives only in the PasswordBox, so it must be read before the window is
        /// discarded.
        /// </summary>
        public string Password { get { return _box.Password; } }

        static string GetStr(string key)
        {
            // The key itself is returned when there is no application, no such resource, or a
            // non-string value, so a missing translation shows its key instead of throwing.
            try { return (Application.Current != null ? Application.Current.TryFindResource(key) : null) as string ?? key; }
            catch { return key; }
        }
    }
}
