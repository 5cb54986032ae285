using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>打印历史：时间范围 / 打印机 / 关键字筛选，条数档位，列头排序，导出 CSV。</summary>
    public partial class HistoryPage : UserControl
    {
        List<SqliteStore.HistoryRow> _rows = new List<SqliteStore.HistoryRow>();
        int _loadTicket;      // 每次查询取号；晚到的旧结果按号作废
        bool _filling;        // 代码填下拉时不触发重查
        bool _seeded;         // 测试灌数后不再让自动刷新覆盖
        bool _starFillPending;
        Button _printerFilterBtn;

        public DataGridColumn ColName { get; private set; }
        internal Button PrinterFilterButtonForTest => _printerFilterBtn;

        public HistoryPage()
        {
            InitializeComponent();
            BuildColumns();
            _filling = true;
            FillLimitBox();
            FillPrinters(new List<string>());
            _filling = false;
            Refresh();
            // 语言切换：字符串项的两个下拉要按新语言重填（列头与其余文字走 DynamicResource 自动跟随）。
            Loaded += (s, e) => { SettingsService.LanguageChanged -= OnLangChanged; SettingsService.LanguageChanged += OnLangChanged; };
            Unloaded += (s, e) => { SettingsService.LanguageChanged -= OnLangChanged; };
            // 每次切到历史页都重查，刚打完的记录随即可见。
            IsVisibleChanged += (s, e) => { if (IsVisible && !_seeded) Refresh(); };
        }

        static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        /// <summary>关键字命中文件名或所在文件夹（规则见 HistoryRules）。</summary>
        public static bool SearchMatch(SqliteStore.HistoryRow row, string kw) => HistoryRules.SearchMatch(row, kw);

        /// <summary>档位 → 查库行数上限（规则见 HistoryRules）。</summary>
        public static int LimitRows(HistoryLimit limit) => HistoryRules.LimitRows(limit);

        // ---------- 列 ----------

        void BuildColumns()
        {
            var tip = Application.Current?.TryFindResource("CellTextTip") as Style;
            var plain = Application.Current?.TryFindResource("CellText") as Style;
            // 固定列合计 544 + 文件名保底 120 = 664，压得进 960 窗宽的内层可视 694.4。
            AddColumn("s.HistColTime", "Time", 134, tip, "yyyy-MM-dd HH:mm");
            ColName = AddColumn("s.HistColName", "Name", -1, tip, null);
            var printer = AddColumn("s.HistColPrinter", "Printer", 100, tip, null);
            AddColumn("s.HistColPages", "Pages", 66, plain, null);
            var status = AddColumn("s.HistColResult", "StatusText", 72, tip, null);
            status.SortMemberPath = "Success";
            status.ElementStyle = (Style)FindResource("HistStatusText");
            AddColumn("s.HistColCopies", "Copies", 72, plain, null);
            AddColumn("s.HistColFolder", "FolderText", 100, tip, null);

            // 打印机列头的 ▽：点开工具栏里的打印机筛选下拉（不触发列排序）。
            _printerFilterBtn = new Button { Content = "▽", Style = (Style)FindResource("HeaderFilterButton") };
            _printerFilterBtn.SetResourceReference(ToolTipProperty, "s.HistFilterPrinter");
            _printerFilterBtn.Click += (s, e) => { e.Handled = true; FilterPrinter.IsDropDownOpen = true; };
            ((StackPanel)printer.Header).Children.Add(_printerFilterBtn);
        }

        DataGridTextColumn AddColumn(string titleKey, string path, double width, Style cellStyle, string format)
        {
            var title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.TextProperty, titleKey);
            var sortHint = new TextBlock { Text = "⇅", FontSize = 10, Margin = new Thickness(3, 0, 0, 0), Opacity = 0.55, VerticalAlignment = VerticalAlignment.Center };
            var header = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            header.Children.Add(title);
            header.Children.Add(sortHint);
            var b = new Binding(path);
            if (format != null) b.StringFormat = format;
            var col = new DataGridTextColumn
            {
                Header = header,
                Binding = b,
                CellStyle = cellStyle,
                Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            };
            if (width < 0) col.MinWidth = 120;
            Grid.Columns.Add(col);
            return col;
        }

        /// <summary>星号列按内层可视宽摆满（与主页同一算法）；等布局稳定后再摆。</summary>
        public void RequestStarFill()
        {
            if (_starFillPending) return;
            _starFillPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _starFillPending = false;
                MainWindow.FillStarColumn(Grid, ColName);
            }));
        }

        void OnGridSizeChanged(object sender, SizeChangedEventArgs e) => RequestStarFill();

        // ---------- 下拉 ----------

        void FillLimitBox()
        {
            // 四项纯文字，顺序即 HistoryLimit 的数值：200 条 / 100 条 / 最近十天 / 不显示。
            var texts = new[] { L("s.HistoryLimit200"), L("s.HistoryLimit100"), L("s.HistoryLimitTenDays"), L("s.HistoryLimitHidden") };
            LimitBox.Items.Clear();
            foreach (var t in texts) LimitBox.Items.Add(t);
            int cur = (int)SettingsService.HistoryLimit;
            LimitBox.SelectedIndex = cur >= 0 && cur < texts.Length ? cur : 0;
            // 宽度 = 最宽项 + DropDownWidthMargin，中英两种文字都不折不裁（本框字体与系统默认字体取宽者）。
            double widest = 0;
            var dpi = 1.0;
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
            foreach (var family in new[] { LimitBox.FontFamily, SystemFonts.MessageFontFamily })
                foreach (var t in texts)
                {
                    var ft = new FormattedText(t, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface(family, LimitBox.FontStyle, LimitBox.FontWeight, LimitBox.FontStretch), LimitBox.FontSize, Brushes.Black, dpi);
                    widest = Math.Max(widest, ft.WidthIncludingTrailingWhitespace);
                }
            LimitBox.Width = Math.Ceiling(widest) + (double)FindResource("DropDownWidthMargin");
        }

        void FillPrinters(List<string> printers)
        {
            var keep = (FilterPrinter.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            FilterPrinter.Items.Clear();
            var all = new ComboBoxItem { Tag = "" };
            all.SetResourceReference(ContentProperty, "s.HistAllPrinters");
            FilterPrinter.Items.Add(all);
            foreach (var p in printers.Where(p => !string.IsNullOrEmpty(p)))
                FilterPrinter.Items.Add(new ComboBoxItem { Tag = p, Content = p });
            var sel = FilterPrinter.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == keep);
            FilterPrinter.SelectedItem = sel ?? all;
        }

        void OnLangChanged()
        {
            // SetLanguage 先于 App.ApplyLanguage 触发本事件，所以排到资源换好之后再重填。
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _filling = true;
                try { FillLimitBox(); } finally { _filling = false; }
            }));
        }

        void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling || !IsInitialized) return;
            Refresh();
        }

        void OnLimitChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling || LimitBox.SelectedIndex < 0) return;
            SettingsService.SetHistoryLimit((HistoryLimit)LimitBox.SelectedIndex);
            Refresh();
        }

        void OnSearchChanged(object sender, TextChangedEventArgs e) => ShowRows();

        void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

        // ---------- 查询 ----------

        /// <summary>按当前范围 / 打印机 / 档位重查（后台线程查库，界面先显示「加载中…」）。</summary>
        public async void Refresh()
        {
            if (FilterRange == null || FilterPrinter == null) return;
            int ticket = ++_loadTicket;
            _seeded = false;
            var range = (FilterRange.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
            var printer = (FilterPrinter.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            var limit = SettingsService.HistoryLimit;
            int rowLimit = LimitRows(limit);
            // 「最近十天」档：范围选「全部」时收口到十天，选得更窄的范围照用。
            if (limit == HistoryLimit.TenDays && range == "all") range = "tendays";
            LoadingText.Visibility = Visibility.Visible;
            List<SqliteStore.HistoryRow> list;
            List<string> printers;
            try
            {
                var r = await Task.Run(() => Tuple.Create(
                    rowLimit == 0 ? new List<SqliteStore.HistoryRow>() : SqliteStore.QueryHistory(printer, range, rowLimit),
                    SqliteStore.QueryPrinters()));
                list = r.Item1; printers = r.Item2;
            }
            catch (Exception ex)
            {
                FileLogger.Write("HistoryPage.Refresh 失败：" + ex.Message);
                list = new List<SqliteStore.HistoryRow>(); printers = new List<string>();
            }
            // 期间又发起了新查询或灌了测试数据：本次结果作废。
            if (ticket != _loadTicket) return;
            _rows = list;
            _filling = true;
            try { FillPrinters(printers ?? new List<string>()); } finally { _filling = false; }
            LoadingText.Visibility = Visibility.Collapsed;
            ShowRows();
        }

        /// <summary>按搜索框过滤后放进表格，保留用户点过的列排序。</summary>
        int ShowRows()
        {
            var kw = SearchBox?.Text?.Trim() ?? "";
            var shown = _rows.Where(r => SearchMatch(r, kw)).ToList();
            var sorts = Grid.Items.SortDescriptions.ToList();
            Grid.ItemsSource = shown;
            Grid.Items.SortDescriptions.Clear();
            foreach (var sd in sorts) Grid.Items.SortDescriptions.Add(sd);
            RequestStarFill();
            return shown.Count;
        }

        /// <summary>测试用：不经库灌 n 行（第 0、5、10… 行为失败），返回表格行数。</summary>
        internal int SeedRowsForTest(int n)
        {
            _loadTicket++;   // 作废仍在路上的查询
            _seeded = true;
            LoadingText.Visibility = Visibility.Collapsed;
            var now = DateTime.Now;
            var list = new List<SqliteStore.HistoryRow>();
            for (int i = 0; i < n; i++)
                list.Add(new SqliteStore.HistoryRow
                {
                    Name = "历史样例文件-" + (i + 1) + ".pdf", Ext = ".pdf", Copies = 1 + i % 3, Pages = 1 + i % 12,
                    Success = i % 5 != 0, Time = now.AddMinutes(-i), Printer = "Microsoft Print to PDF", Engine = "-",
                    Folder = @"C:\Users\Public\Documents\样例" + (i % 4)
                });
            _rows = list;
            if (SearchBox != null) SearchBox.Text = "";
            return ShowRows();
        }

        // ---------- 导出 ----------

        void OnExport(object sender, RoutedEventArgs e)
        {
            // 导出的是表格此刻的样子（含搜索与排序）。
            var shown = Grid.Items.OfType<SqliteStore.HistoryRow>().ToList();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "history-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                File.WriteAllText(dlg.FileName, BuildCsv(shown), new UTF8Encoding(true));
                ToastAlert.ShowSuccess(L("s.HistExported").Replace("{0}", shown.Count.ToString()), Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                FileLogger.Write("HistoryPage 导出失败：" + ex.Message);
                MessageBox.Show(Window.GetWindow(this), L("s.HistExportFailed").Replace("{0}", ex.Message), L("s.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 与表格同字段，表头随界面语言。
        static string BuildCsv(IEnumerable<SqliteStore.HistoryRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", new[] { "s.HistColTime", "s.HistColName", "s.HistColPrinter", "s.HistColPages", "s.HistColResult", "s.HistColCopies", "s.HistColFolder" }.Select(k => Csv(L(k)))));
            foreach (var r in rows)
                sb.AppendLine(string.Join(",", Csv(r.Time.ToString("yyyy-MM-dd HH:mm:ss")), Csv(r.Name), Csv(r.Printer),
                    r.Pages.ToString(CultureInfo.InvariantCulture), Csv(r.StatusText), r.Copies.ToString(CultureInfo.InvariantCulture), Csv(r.Folder)));
            return sb.ToString();
        }

        static string Csv(string s)
        {
            s ??= "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
