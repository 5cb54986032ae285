/*
 * Shows short snackbar notices with an icon and colour that match their kind. Show queues the work
 * on the application dispatcher, so it can be called from any thread. It returns before the notice
 * appears. Create looks for a SnackbarPresenter named ToastHost in the given window, or in the
 * main window if none is given. It builds a snackbar that closes after 3.5 seconds or when the
 * user closes it. A blank message, a missing application or a missing host means nothing is shown,
 * and no error is raised.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace BatchPrintCN
{
    /// <summary>全局轻提示（Snackbar）。仅供提示调用，不侵入打印主流程。</summary>
    public static class ToastAlert
    {
        public enum Kind { Info, Success, Error }

        public static void ShowInfo(string message, System.Windows.Window owner = null) =>
            Show(message, Kind.Info, owner);

        public static void ShowSuccess(string message, System.Windows.Window owner = null) =>
            Show(message, Kind.Success, owner);

        public static void ShowError(string message, System.Windows.Window owner = null) =>
            Show(message, Kind.Error, owner);

        public static void Show(string message, Kind kind, System.Windows.Window owner = null)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // BeginInvoke only queues Create; the snackbar appears later on the UI thread.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() => Create(message, kind, owner)));
        }

        static void Create(string message, Kind kind, System.Windows.Window owner)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;

            // 挂到窗口内具名宿主 ToastHost（SnackbarPresenter）下。
            var host = FindHost(owner ?? app.MainWindow);
            // Without a host the notice is dropped silently.
            if (host == null) return;

            ControlAppearance appearance;
            SymbolRegular symbol;
            switch (kind)
            {
                case Kind.Success:
                    appearance = ControlAppearance.Success;
                    symbol = SymbolRegular.CheckmarkCircle24;
                    break;
                case Kind.Error:
                    appearance = ControlAppearance.Danger;
                    symbol = SymbolRegular.ErrorCircle24;
                    break;
                default:
                    appearance = ControlAppearance.Info;
                    symbol = SymbolRegular.Info24;
                    break;
            }

            // Any kind other than Success or Error gets the info look.
            var snackbar = new Wpf.Ui.Controls.Snackbar(host)
            {
                Content = message,
                Appearance = appearance,
                Icon = new SymbolIcon { Symbol = symbol, FontSize = 20 },
                Timeout = TimeSpan.FromMilliseconds(3500),
                IsCloseButtonEnabled = true
            };
            snackbar.Show();
        }

        static Wpf.Ui.Controls.SnackbarPresenter FindHost(System.Windows.Window window)
        {
            // FindName searches the window's name scope. A missing element, an element of another
            // type, or a thrown exception all give null.
            try { return window?.FindName("ToastHost") as Wpf.Ui.Controls.SnackbarPresenter; }
            catch { return null; }
        }
    }
}
