/*
 * Connects the settings page's combo boxes and check box to SettingsService. The constructor loads
 * the stored values into the controls. Each change handler then writes the new value back, which
 * saves it; for language and theme it also applies the value through App. Two flags stop echo
 * writes: _loading covers the constructor, where setting SelectedIndex fires these same handlers,
 * and _printerSyncing covers printer list rebuilds and selections pushed in from
 * SettingsService.LastPrinterChanged. The printer list comes from the installed printers and stays
 * in step with the stored last printer in both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

// 设置页：主题 / 语言 / 打印后生成报告
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Stays true until the end of the constructor, so the selection and check assignments there
    /// reach the handlers but are dropped instead of saved again.
    /// </summary>
    private bool _loading = true;
    private bool _printerSyncing;   // 标记：下拉框正在响应外部事件或批量刷新，防止反复写存储
    public SettingsPage()
    {
        InitializeComponent();
        InitPrinterBox();
        LangBox.SelectedIndex  = SettingsService.Language == AppLanguage.EnUS ? 1 : 0;
        ThemeBox.SelectedIndex = SettingsService.Theme == AppTheme.Dark ? 1 : 0;
        CloseBox.SelectedIndex = CloseIndexOf(SettingsService.CloseBehavior);
        ReportEnableBox.IsChecked = SettingsService.PrintReport;
        _loading = false;
        // 关闭提示框勾「记住」也会改关闭行为：页每次显示时回显已存的值。
        IsVisibleChanged += (s, e) => { if (IsVisible) RefreshCloseBox(); };
    }

    // 关闭行为 ↔ 下拉序：0=询问 1=最小化 2=退出
    internal static int CloseIndexOf(CloseBehavior b) =>
        b switch { CloseBehavior.Minimize => 1, CloseBehavior.Exit => 2, _ => 0 };

    /// <summary>
    /// Inverse of CloseIndexOf; any index other than 1 or 2, including -1 for no selection, yields
    /// Ask.
    /// </summary>
    internal static CloseBehavior CloseBehaviorAt(int index) =>
        index switch { 1 => CloseBehavior.Minimize, 2 => CloseBehavior.Exit, _ => CloseBehavior.Ask };

    // 改即生效：立刻保存。
    private void OnCloseBehaviorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CloseBox is null) return;
        SettingsService.SetCloseBehavior(CloseBehaviorAt(CloseBox.SelectedIndex));
    }

    /// <summary>
    /// With _loading already false, this fires OnCloseBehaviorChanged, which passes the same value
    /// back; SetCloseBehavior returns early on an unchanged value, so nothing is rewritten.
    /// </summary>
    internal void RefreshCloseBox() => CloseBox.SelectedIndex = CloseIndexOf(SettingsService.CloseBehavior);

    // 打印期间锁定打印机下拉与属性按钮。
    internal void SetPrinterControlsEnabled(bool enabled)
    {
        if (PrinterBox2 is not null) PrinterBox2.IsEnabled = enabled;
        if (BtnOpenPrinterProps is not null) BtnOpenPrinterProps.IsEnabled = enabled;
    }

    // 初始化打印机下拉：枚举已安装打印机、优先恢复上次选中的，否则默认第一台。
    private void InitPrinterBox()
    {
        // Clearing Items and setting the selection both raise SelectionChanged; the flag makes
        // OnPrinterChanged ignore them.
        _printerSyncing = true;
        try
        {
            PrinterBox2.Items.Clear();
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                PrinterBox2.Items.Add(p);

            var last = SettingsService.LastPrinter;
            // Contains compares the exact stored name, so a printer that was removed or renamed
            // falls through to the first entry; with no printers installed nothing is selected.
            if (!string.IsNullOrEmpty(last) && PrinterBox2.Items.Contains(last))
                PrinterBox2.SelectedItem = last;
            else if (PrinterBox2.Items.Count > 0)
                PrinterBox2.SelectedIndex = 0;

            // Writes the shown printer back so storage matches the display; with no printers cur
            // is null and the stored name is left as it is.
            var cur = PrinterBox2.SelectedItem as string;
            if (cur != null) SettingsService.SetLastPrinter(cur);
        }
        finally { _printerSyncing = false; }

        // 窗口已存在时也能跟随：MainWindow 改选打印机 → 这里同步显示。
        // 重新枚举也会走到这里：先摘再挂，处理器只挂一次。
        SettingsService.LastPrinterChanged -= OnLastPrinterChanged;
        SettingsService.LastPrinterChanged += OnLastPrinterChanged;
    }

    // 仅在真正选中了一台打印机时才写存储：外部回写 / 批量刷新都被吞掉，不反复刷盘。
    private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _printerSyncing || PrinterBox2 is null) return;
        var cur = PrinterBox2.SelectedItem as string;
        if (cur != null) SettingsService.SetLastPrinter(cur);
    }

    // 外部改了上次打印机 → 同步下拉显示。
    private void OnLastPrinterChanged()
    {
        if (PrinterBox2 is null) return;
        var last = SettingsService.LastPrinter;
        var cur  = PrinterBox2.SelectedItem as string;
        // Also ends the loop when InitPrinterBox below calls SetLastPrinter, which raises this
        // event again with the name now equal to the selection.
        if (string.Equals(last, cur, StringComparison.Ordinal)) return;   // 无差别不折腾

        _printerSyncing = true;
        try
        {
            // A null name (stored value cleared) or one no longer installed goes to full
            // re-enumeration, which selects the first printer and stores it.
            if (last != null && PrinterBox2.Items.Contains(last))
                PrinterBox2.SelectedItem = last;
            else
                InitPrinterBox();   // 上次选的机子已不在列表（换电脑/装删打印机）→ 重新枚举
        }
        finally { _printerSyncing = false; }
    }

    private void OnOpenPrinterProps(object sender, RoutedEventArgs e)
    {
        // A null selection becomes an empty name, so both cases show the prompt instead of
        // launching.
        var name = (PrinterBox2.SelectedItem as string ?? "").Trim();
        if (name.Length == 0) {
            MessageBox.Show(L("s.MsgSelectPrinter"), L("s.Hint"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try {
            // 打印首选项 = printui.dll /e /n "<打印机名>"。
            // 参数经 ArgumentList 传 = 每段自动加引号，名字带空格也安全
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe") {
                UseShellExecute = true,
                ArgumentList = { "printui.dll,PrintUIEntry", "/e", "/n", name }
            });
        }
        catch (Exception ex) {
            // Launch failures are reported as the localized prefix followed by the exception
            // message.
            MessageBox.Show(L("s.MsgPrinterSetupError") + ex.Message, L("s.Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnLangChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var lang = LangBox.SelectedIndex == 1
            ? AppLanguage.EnUS : AppLanguage.ZhCN;  // 只有这两枚下拉项
        SettingsService.SetLanguage(lang);
        // Saves first, then applies the language to the running app.
        App.ApplyLanguage(lang);
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var theme = ThemeBox.SelectedIndex == 1
            ? AppTheme.Dark : AppTheme.Light;
        SettingsService.SetTheme(theme);
        App.ApplyTheme(theme);
    }

    private void OnReportChecked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is nullable; only true enables the report, so an indeterminate state counts as
        // off.
        SettingsService.SetPrintReport(ReportEnableBox.IsChecked == true);
    }

    // 从 Application 资源读取当前语言文本（ResourceDictionary 覆盖时自动取新值）
    private static string L(string key)
    {
        // A missing resource, a non-string value or a lookup exception all return the key itself,
        // so the UI shows the key rather than throwing.
        try { return Application.Current?.TryFindResource(key) as string ?? key; }
        catch { return key; }
    }
}
