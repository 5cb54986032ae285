using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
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
            // Marshals onto the UI thread so any thread may call this; if no Application exists
            // the message is dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() => Create(message, kind, owner)));
        }

        static void Create(string message, Kind kind, System.Windows.Window owner)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;

            // 挂到窗口内具名宿主 ToastHost（SnackbarPresenter）下。
            var host = FindHost(owner ?? app.MainWindow);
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
            // FindName only searches the window's own name scope, so ToastHost must be named in
            // that window's XAML.
            try { return window?.FindName("ToastHost") as Wpf.Ui.Controls.SnackbarPresenter; }
            catch { return null; }
        }
    }

    /// <summary>
    /// 主窗口：左侧导航 + 打印任务页（文件列表、打印机、进度）+ 历史 / 设置 / 关于三页。
    /// 三页随窗口一起建好，切换只改可见性。
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>打印中上锁的八个控件；第九个「停止」反向（见 SetControlsBusy）。</summary>
        static readonly string[] LockNames =
            { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "PrinterBox", "BtnPrintSetup", "BtnStart" };

        readonly ObservableCollection<RowVm> _rows = new ObservableCollection<RowVm>();
        readonly HistoryPage _history;
        readonly SettingsPage _settings;
        readonly AboutPage _about;
        System.Windows.Controls.CheckBox _headerCheck;
        bool _printerSyncing;
        bool _starFillPending;

        public MainWindow()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;
            // 历史页须在首次切换前就在可视树里，故三页都在构造时建好。
            _history = new HistoryPage();
            HistoryHost.Child = _history;
            _settings = new SettingsPage();
            SettingsHost.Child = _settings;
            _about = new AboutPage();
            AboutHost.Child = _about;
            RefreshHeaders();
            RefreshPrinters();
            SetControlsBusy(false);
            SettingsService.LanguageChanged += OnLanguageChanged;
            SettingsService.LastPrinterChanged += OnLastPrinterChanged;
            TrayIcon.ExitRequested = OnTrayExit;
            _queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _queueTimer.Tick += OnQueueTick;
        }

        /// <summary>全局打印参数（打印设置弹窗原地改写）。</summary>
        public PrintOptions ActiveOptions { get; } = new PrintOptions();
        public string ActivePrinterName => PrinterBox.SelectedItem as string ?? "";
        public SettingsPage PageSettings => _settings;

        // ========= 导航 =========

        void OnNavInvoked(object sender, NavigationViewItem item) => ShowPanel(item?.Tag as string);

        void ShowPanel(string tag)
        {
            if (tag != "print" && tag != "history" && tag != "settings" && tag != "about") return;
            PrintPanel.Visibility = tag == "print" ? Visibility.Visible : Visibility.Collapsed;
            HistoryHost.Visibility = tag == "history" ? Visibility.Visible : Visibility.Collapsed;
            SettingsHost.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
            AboutHost.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
            foreach (var it in Nav.MenuItems.OfType<NavigationViewItem>()) it.IsActive = Equals(it.Tag, tag);
            if (tag == "print") RequestStarFill();
        }

        // ========= 添加文件：按钮 / 文件夹 / 拖放 / Ctrl+V 共用 AddFiles 一道闸 =========

        /// <summary>打印中拒绝；每个受支持的文件一行。返回添加后的行数。</summary>
        int AddFiles(IEnumerable<string> paths)
        {
            if (_busy || paths == null) return _rows.Count;
            foreach (var p in paths)
            {
                PrintJob job;
                try { job = FileClassifier.CreateJob(p); } catch { job = null; }
                // 不支持的类型直接跳过。
                if (job != null) AddRow(job);
            }
            UpdateStatus();
            RequestStarFill();
            return _rows.Count;
        }

        RowVm AddRow(PrintJob job)
        {
            var row = new RowVm(job);
            _rows.Add(row);
            return row;
        }

        /// <summary>文件夹展开为其下全部文件（按名排序），文件原样保留。</summary>
        static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
        {
            foreach (var p in paths)
            {
                if (Directory.Exists(p))
                {
                    string[] files;
                    try { files = Directory.GetFiles(p, "*", SearchOption.AllDirectories); } catch { continue; }
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files) yield return f;
                }
                else yield return p;
            }
        }

        void OnAddFiles(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = L("s.BtnAddFiles"), Filter = L("s.FileFilterAll") + "|*.*" };
            if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
        }

        void OnAddFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Multiselect = true, Title = L("s.BtnAddFolder") };
            if (dlg.ShowDialog(this) == true) AddFiles(ExpandPaths(dlg.FolderNames));
        }

        void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = !_busy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(ExpandPaths(paths));
            e.Handled = true;
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 输入框里的 Ctrl+V 照常粘贴文字；只有剪贴板里是文件时才当作添加。
            if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
            try
            {
                if (!Clipboard.ContainsFileDropList()) return;
                AddFiles(ExpandPaths(Clipboard.GetFileDropList().Cast<string>().ToList()));
                e.Handled = true;
            }
            catch { }
        }

        void OnRemove(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows.Where(r => r.Checked).ToList()) _rows.Remove(r);
            _remaining?.RemoveAll(r => !_rows.Contains(r));
            UpdateStatus();
        }

        void OnClear(object sender, RoutedEventArgs e)
        {
            _rows.Clear();
            _remaining = null;
            SetProgress(0, 0, 0);
            UpdateStatus();
        }

        // ========= 打印机 =========

        void RefreshPrinters()
        {
            _printerSyncing = true;
            try
            {
                PrinterBox.Items.Clear();
                try
                {
                    foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) PrinterBox.Items.Add(p);
                }
                catch (Exception ex) { FileLogger.Write("枚举打印机失败：" + ex.Message); }
                var last = SettingsService.LastPrinter;
                if (last != null && PrinterBox.Items.Contains(last)) PrinterBox.SelectedItem = last;
                else if (PrinterBox.Items.Count > 0) PrinterBox.SelectedIndex = 0;
            }
            finally { _printerSyncing = false; }
        }

        void OnRefreshPrinters(object sender, RoutedEventArgs e) => RefreshPrinters();

        void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_printerSyncing) return;
            if (PrinterBox.SelectedItem is string cur) SettingsService.SetLastPrinter(cur);
        }

        // 设置页改选打印机 → 这里同步显示。
        void OnLastPrinterChanged()
        {
            var last = SettingsService.LastPrinter;
            if (last == null || string.Equals(last, PrinterBox.SelectedItem as string, StringComparison.Ordinal)) return;
            _printerSyncing = true;
            try { if (PrinterBox.Items.Contains(last)) PrinterBox.SelectedItem = last; }
            finally { _printerSyncing = false; }
        }

        // ========= 弹窗入口 =========

        async void OnPrintSetup(object sender, RoutedEventArgs e) => await OpenPrintSetupAsync();

        async Task OpenPrintSetupAsync()
        {
            var r = await PrintSettingsPanel.ShowAsync(ActiveOptions, ActivePrinterName);
            if (r.Ok) _templateName = r.AppliedTemplateName;
        }

        async void OnEditRow(object sender, RoutedEventArgs e)
        {
            if (_busy || (sender as FrameworkElement)?.Tag is not RowVm row) return;
            await RowParamsPanel.ShowAsync(this, row);
        }

        void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击输入框、按钮、勾选框是在编辑，不开预览。
            var src = e.OriginalSource as DependencyObject;
            for (var d = src; d != null && d != Grid; d = VisualTreeHelper.GetParent(d))
            {
                if (d is System.Windows.Controls.Primitives.TextBoxBase || d is ButtonBase) return;
                if (d is DataGridRow dr && dr.Item is RowVm row) { OpenPreviewForTest(row).Show(); return; }
                if (d is not Visual) return;
            }
        }

        internal PreviewWindow OpenPreviewForTest(RowVm row) => new PreviewWindow(row, ActiveOptions) { Owner = IsVisible ? this : null };

        // ========= 表头全选 =========

        void OnHeaderCheckLoaded(object sender, RoutedEventArgs e)
        {
            _headerCheck = sender as System.Windows.Controls.CheckBox;
            UpdateStatus();
        }

        /// <summary>按行状态决定：全部勾上 → 全部取消；否则（无/部分）→ 全部勾上。不看表头自身的 IsChecked。</summary>
        void OnHeaderCheckClick(object sender, RoutedEventArgs e)
        {
            _headerCheck = sender as System.Windows.Controls.CheckBox ?? _headerCheck;
            bool all = _rows.Count > 0 && _rows.All(r => r.Checked);
            foreach (var r in _rows) r.Checked = !all;
            UpdateStatus();
        }

        void OnRowCheckClick(object sender, RoutedEventArgs e) => UpdateStatus();

        /// <summary>表头三态：全勾 true / 全不勾 false / 部分 null（空表 false）。</summary>
        void UpdateStatus()
        {
            // 表头模板可能被重建，每次按名字现取，取不到再用点击时记下的那个。
            _headerCheck = FindNamed<System.Windows.Controls.CheckBox>(Grid, "HeaderCheck") ?? _headerCheck;
            if (_headerCheck == null) return;
            int n = _rows.Count(r => r.Checked);
            _headerCheck.IsChecked = n == 0 ? false : n == _rows.Count ? true : (bool?)null;
        }

        // ========= 语言切换 =========

        void OnLanguageChanged()
        {
            // SetLanguage 先于 App.ApplyLanguage 触发本事件，所以排到资源换好之后再取文案。
            Dispatcher.BeginInvoke(new Action(RefreshLanguageTexts), DispatcherPriority.Loaded);
        }

        void RefreshLanguageTexts()
        {
            RefreshHeaders();
            foreach (var r in _rows) r.RefreshTextsForLanguage();
            RefreshProgressText();
            RequestStarFill();
        }

        void RefreshHeaders()
        {
            var keys = new[] { null, "s.ColName", "s.ColType", "s.ColPages", "s.ColCopies", "s.ColRange", "s.ColStatus", "s.ColParams" };
            for (int i = 1; i < keys.Length && i < Grid.Columns.Count; i++) Grid.Columns[i].Header = L(keys[i]);
        }

        // ========= 星号列补宽 =========

        /// <summary>
        /// 列呈现器按无限宽排版，星号列会停在 MinWidth；按内层视口宽把其余宽度补给星号列。
        /// </summary>
        public static void FillStarColumn(DataGrid grid, DataGridColumn starCol)
        {
            if (grid == null || starCol == null) return;
            var sv = FindScrollViewer(grid);
            double viewport = sv != null && sv.ViewportWidth > 0 ? sv.ViewportWidth
                : grid.ActualWidth - grid.BorderThickness.Left - grid.BorderThickness.Right;
            if (viewport <= 0) return;
            double others = grid.Columns.Where(c => c != starCol && c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth);
            // 向下取整，避免亚像素误差留出一条横向滚动。
            double w = Math.Max(starCol.MinWidth, Math.Floor(viewport - others));
            if (Math.Abs(starCol.ActualWidth - w) >= 0.5) starCol.Width = new DataGridLength(w);
        }

        static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            ScrollViewer best = null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                var sv = c as ScrollViewer ?? FindScrollViewer(c);
                if (sv != null && (best == null || sv.ViewportWidth > best.ViewportWidth)) best = sv;
            }
            return best;
        }

        /// <summary>尺寸变化或加载后排一次补宽（合并到 Loaded 优先级，布局完成后执行）。</summary>
        public void RequestStarFill()
        {
            if (_starFillPending) return;
            _starFillPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _starFillPending = false;
                FillStarColumn(Grid, ColName);
            }), DispatcherPriority.Loaded);
        }

        void OnGridSizeChanged(object sender, SizeChangedEventArgs e) => RequestStarFill();
        void OnGridLoaded(object sender, RoutedEventArgs e) => RequestStarFill();

        // ========= 页码范围气泡 =========

        public static Popup RangeBubbleOf(System.Windows.Controls.TextBox rangeBox)
            => (rangeBox?.Parent as System.Windows.Controls.Panel)?.Children.OfType<Popup>().FirstOrDefault();

        public static void OpenRangeBubble(System.Windows.Controls.TextBox box, bool above)
        {
            var pop = RangeBubbleOf(box);
            if (pop == null) return;
            pop.Placement = above ? PlacementMode.Top : PlacementMode.Bottom;
            pop.VerticalOffset = above ? -2 : 2;
            pop.IsOpen = true;
        }

        public static void CloseRangeBubble(System.Windows.Controls.TextBox box)
        {
            var pop = RangeBubbleOf(box);
            if (pop != null) pop.IsOpen = false;
        }

        /// <summary>锚点下沿 + 气泡高 + 8 DIP 余量超出工作区底 → 朝上弹。</summary>
        public static bool PopupAbove(double anchorBottom, double workAreaBottom, double needHeight)
            => anchorBottom + needHeight + 8 > workAreaBottom;

        internal void OpenRangeBubbleOnFocus(System.Windows.Controls.TextBox box)
        {
            var pop = RangeBubbleOf(box);
            if (pop == null) return;
            bool above = false;
            try
            {
                // 未上屏的窗口没有 PresentationSource，量不到屏幕位置，按朝下处理。
                var src = PresentationSource.FromVisual(box);
                if (src?.CompositionTarget != null && pop.Child is FrameworkElement child)
                {
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    var bottom = src.CompositionTarget.TransformFromDevice.Transform(box.PointToScreen(new Point(0, box.ActualHeight)));
                    above = PopupAbove(bottom.Y, SystemParameters.WorkArea.Bottom, child.DesiredSize.Height);
                }
            }
            catch { }
            OpenRangeBubble(box, above);
        }

        internal void CloseRangeBubbleOnBlur(System.Windows.Controls.TextBox box) => CloseRangeBubble(box);

        void OnRangeGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox box) OpenRangeBubbleOnFocus(box);
        }

        void OnRangeLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox box) CloseRangeBubbleOnBlur(box);
        }

        static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        static string Fmt(string key, object a0, object a1 = null)
            => L(key).Replace("{0}", Convert.ToString(a0)).Replace("{1}", Convert.ToString(a1));

        // ========= 自检入口 =========

        internal void UpdateLayoutForTest(double w = 1120, double h = 700)
        {
            Width = w; Height = h;
            var fe = Content as FrameworkElement;
            if (fe != null)
            {
                fe.Measure(new Size(w, h));
                fe.Arrange(new Rect(0, 0, w, h));
            }
            UpdateLayout();
            (fe ?? Root).UpdateLayout();
            FillStarColumn(Grid, ColName);
            (fe ?? Root).UpdateLayout();
        }

        internal void ShowPanelForTest(string tag) => ShowPanel(tag);
        internal RowVm AddRowForTest(PrintJob job) { var r = AddRow(job); UpdateStatus(); return r; }
        internal int AddFilesForTest(IEnumerable<string> paths) => AddFiles(paths);
        internal List<RowVm> RowsForTest => _rows.ToList();
        internal int RowTotalForTest => _rows.Count;
        internal void UpdateStatusForTest() { UpdateStatus(); RefreshHeaders(); }

        internal System.Windows.Controls.TextBox RangeBoxForTest(RowVm row)
        {
            var dr = Grid.ItemContainerGenerator.ContainerFromItem(row) as DataGridRow;
            return dr == null ? null : FindNamed<System.Windows.Controls.TextBox>(dr, "RangeBox");
        }

        static T FindNamed<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t && t.Name == name) return t;
                var hit = FindNamed<T>(c, name);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    // 打印流程：规划 → 逐个打印（后台线程）→ 进度 / 停止 / 收尾 / 历史 / 关窗
    public partial class MainWindow
    {
        public enum PlanStep { ShowSettingsThenPlan, CloseToHome, Start }

        /// <summary>规划框的三个按钮直接决定下一步。</summary>
        public static PlanStep NextPlanStep(TaskPlanOutcome o)
            => o == TaskPlanOutcome.ModifySettings ? PlanStep.ShowSettingsThenPlan
             : o == TaskPlanOutcome.Confirmed ? PlanStep.Start : PlanStep.CloseToHome;

        bool _busy;
        volatile bool _stopRequested;
        bool _exiting;
        string _templateName;
        /// <summary>上一轮停下时还没打的行；再点开始即续打。</summary>
        List<RowVm> _remaining;
        List<RowVm> _runRows = new List<RowVm>();
        string _runPrinter;
        int _progressTotal, _progressBase, _runDone, _failCount;
        readonly List<double> _samples = new List<double>();
        string _progressText = "";
        Run _failRun;
        readonly DispatcherTimer _queueTimer;
        readonly List<(RowVm Row, string Printer, DateTime Since)> _queueWatch = new List<(RowVm, string, DateTime)>();

        // ========= 规划 =========

        /// <summary>把行上的逐文件参数（同一实例）、列表份数与页码范围并入作业。</summary>
        public void MergeOverrides(IEnumerable<RowVm> rows)
        {
            foreach (var r in rows)
            {
                r.Job.Override = r.Override;
                r.Job.PageRange = r.RangeText;
                r.Job.Copies = EffectiveOptions.Copies(r.Override, ParseCopies(r.Copies));
            }
        }

        static int ParseCopies(string text)
            => int.TryParse((text ?? "").Trim(), out var n) ? Math.Max(1, Math.Min(999, n)) : 1;

        /// <summary>已勾选的行按生效参数（含份数）分组，一组一张任务卡。</summary>
        public List<TaskPlanGroup> BuildTaskPlan(IEnumerable<RowVm> rows, string printer)
        {
            var groups = new List<TaskPlanGroup>();
            foreach (var r in rows.Where(r => r.Checked))
            {
                var eff = EffectiveOptions.Resolve(ActiveOptions, r.Override);
                int copies = EffectiveOptions.Copies(r.Override, ParseCopies(r.Copies));
                string mark = CustomMark(r.Override);
                string key = eff.Summary() + "|" + copies + "|" + mark;
                var g = groups.FirstOrDefault(x => x.Key == key);
                if (g == null)
                {
                    g = new TaskPlanGroup { Key = key, Header = printer + " · " + Fmt("s.PlanCopiesFmt", copies) + " · " + eff.Summary() + mark };
                    groups.Add(g);
                }
                g.Files.Add(r.Name);
                g.Jobs.Add(r.Job);
            }
            return groups;
        }

        /// <summary>组头上的「自定义」标注，列出改过的字段；没有覆盖时为空串。</summary>
        public string CustomMark(PerFileOverride ov)
        {
            if (ov == null || !ov.HasAny) return "";
            return Fmt("s.PlanCustomFmt", string.Join(L("s.ListSep"), ov.CustomFields(L)));
        }

        /// <summary>显示规划；「修改设置」→ 打开打印设置后按新参数重新规划；取消 → false；确认 → true。</summary>
        public async Task<bool> ConfirmPlanAsync(List<RowVm> rows, string printer,
            Func<List<TaskPlanGroup>, Task<TaskPlanOutcome>> showPlan, Func<Task> openSettings)
        {
            while (true)
            {
                var outcome = await showPlan(BuildTaskPlan(rows, printer));
                switch (NextPlanStep(outcome))
                {
                    case PlanStep.ShowSettingsThenPlan: await openSettings(); break;
                    case PlanStep.Start: return true;
                    default: return false;
                }
            }
        }

        Task<TaskPlanOutcome> ShowPlanAsync(List<TaskPlanGroup> groups)
            => TaskPlanPanel.ShowPlanAsync(this, groups,
                Fmt("s.PlanSummaryFmt", groups.Sum(g => g.Files.Count), groups.Count),
                ActiveOptions.Summary(), _templateName);

        // ========= 开始 / 停止 =========

        async void OnStart(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var printer = ActivePrinterName;
            if (printer.Length == 0)
            {
                System.Windows.MessageBox.Show(this, L("s.MsgSelectPrinter"), L("s.Hint"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 上一轮停下留有剩余 → 续打剩余；否则打本次勾选的行。
            // 续打时取消勾选的行不再打。
            if (_remaining != null) _remaining = _remaining.Where(r => r.Checked && _rows.Contains(r)).ToList();
            bool resume = _remaining != null && _remaining.Count > 0;
            var rows = resume ? _remaining.ToList() : _rows.Where(r => r.Checked).ToList();
            if (rows.Count == 0) { ToastAlert.ShowInfo(L("s.MsgNoChecked"), this); return; }
            if (!await ConfirmPlanAsync(rows, printer, ShowPlanAsync, OpenPrintSetupAsync)) return;
            List<PrintJob> jobs;
            if (resume) jobs = TakeRemainingJobs();
            else
            {
                MergeOverrides(rows);
                _progressTotal = rows.Count;
                _progressBase = 0;
                jobs = rows.Select(r => r.Job).ToList();
            }
            await RunJobsAsync(jobs, printer);
        }

        async void OnRetry(object sender, RoutedEventArgs e)
        {
            if (_busy || (sender as FrameworkElement)?.Tag is not RowVm row || ActivePrinterName.Length == 0) return;
            MergeOverrides(new[] { row });
            _remaining = null;
            _progressTotal = 1;
            _progressBase = 0;
            await RunJobsAsync(new List<PrintJob> { row.Job }, ActivePrinterName);
        }

        /// <summary>当前文件打完即停；其余留给续打。</summary>
        void OnStop(object sender, RoutedEventArgs e)
        {
            if (!_busy) return;
            _stopRequested = true;
            BtnStop.IsEnabled = false;
            ToastAlert.ShowInfo(L("s.MsgStopAfterCurrent"), this);
        }

        /// <summary>续打：按此刻的行内容重新取份数与逐文件参数；进度基线 = 总数 − 剩余。</summary>
        public List<PrintJob> TakeRemainingJobs()
        {
            var rows = _remaining ?? new List<RowVm>();
            _remaining = null;
            _progressBase = Math.Max(0, _progressTotal - rows.Count);
            MergeOverrides(rows);
            return rows.Select(r => r.Job).ToList();
        }

        /// <summary>逐个文件交给 BatchPrinter（后台线程），每个文件之间检查停止请求。</summary>
        async Task RunJobsAsync(List<PrintJob> jobs, string printer)
        {
            SetControlsBusy(true);
            _stopRequested = false;
            _runPrinter = printer;
            _runRows = jobs.Select(RowOf).Where(r => r != null).ToList();
            _failCount = 0;
            _samples.Clear();
            SetProgress(_progressTotal, _progressBase, 0);
            foreach (var r in _runRows) r.SetStatus("", false);
            var printerEngine = new BatchPrinter(printer, ActiveOptions, FileLogger.Write,
                p => Dispatcher.BeginInvoke(new Action(() => OnPrintProgress(p))), AskPdfPassword);
            int ok = 0, fail = 0;
            var left = new List<PrintJob>(jobs);
            while (left.Count > 0 && !_stopRequested)
            {
                var job = left[0];
                var row = RowOf(job);
                row?.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                var sw = Stopwatch.StartNew();
                PrintRunResult r;
                try { r = await Task.Run(() => printerEngine.Run(new List<PrintJob> { job })); }
                catch (Exception ex)
                {
                    FileLogger.Write("打印异常：" + job.Name + " " + ex);
                    r = new PrintRunResult { Fail = 1 };
                }
                left.RemoveAt(0);
                bool success = r.Ok > 0;
                if (success) ok++; else fail++;
                FinishRow(row, job, success);
                _samples.Add(sw.Elapsed.TotalSeconds);
                SetProgress(_progressTotal, _progressBase, _runDone + 1);
            }
            FinishPrint(new PrintRunResult { Ok = ok, Fail = fail, Remaining = left });
        }

        RowVm RowOf(PrintJob job) => _rows.FirstOrDefault(r => ReferenceEquals(r.Job, job));

        /// <summary>一个文件打完：定行状态、记历史、交给队列监视。</summary>
        void FinishRow(RowVm row, PrintJob job, bool success)
        {
            if (row != null)
            {
                if (!success)
                {
                    // 引擎已报过失败（带原因）就不重复计数。
                    if (row.StatusKind != RowStatusKind.Failed) { _failCount++; row.SetStatus(L("s.StatusFailedRow"), true, RowStatusKind.Failed); }
                }
                else if (row.StatusKind != RowStatusKind.RangeInvalid)
                {
                    if (OverflowStatusText(job, out var warn)) row.SetStatus(warn, false, RowStatusKind.ContentOverflow);
                    else row.SetStatus(L("s.StatusDoneRow"), false, RowStatusKind.Done);
                }
                if (success) { _queueWatch.Add((row, _runPrinter, DateTime.Now)); _queueTimer.Start(); }
            }
            try
            {
                SqliteStore.InsertHistory(new PrintRecord
                {
                    Name = job.Name,
                    Ext = Path.GetExtension(job.FilePath ?? "").TrimStart('.').ToLowerInvariant(),
                    Copies = job.Copies,
                    Pages = row?.PageTotal ?? 0,
                    Success = success,
                    Time = DateTime.Now,
                    Printer = _runPrinter,
                    Engine = job.Kind == DocKind.Pdf || job.Kind == DocKind.Image ? null : "com",
                    SourceFolder = Path.GetDirectoryName(job.FilePath ?? "")
                });
            }
            catch (Exception ex) { FileLogger.Write("写历史失败：" + ex.Message); }
        }

        /// <summary>打印结束的唯一出口：解锁窗口、留剩余待续打、写报告、弹提示。</summary>
        void FinishPrint(PrintRunResult result)
        {
            var left = result?.Remaining ?? new List<PrintJob>();
            var rest = left.Select(RowOf).Where(r => r != null).ToList();
            _remaining = rest.Count > 0 ? rest : null;
            SetControlsBusy(false);
            _stopRequested = false;
            if (_remaining == null) SetProgress(0, 0, 0);
            int ok = result?.Ok ?? 0, fail = result?.Fail ?? 0;
            if (SettingsService.PrintReport && _runRows.Count > 0) WriteReport(ok, fail, left.Count);
            if (left.Count > 0) ToastAlert.ShowInfo(Fmt("s.MsgStoppedFmt", left.Count), this);
            else if (fail > 0) ToastAlert.ShowError(Fmt("s.MsgPrintDoneFmt", ok, fail), this);
            else if (ok > 0) ToastAlert.ShowSuccess(Fmt("s.MsgPrintDoneFmt", ok, fail), this);
            _history.Refresh();
        }

        void WriteReport(int ok, int fail, int left)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(Fmt("s.ReportTitleFmt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), _runPrinter));
                sb.AppendLine(Fmt("s.MsgPrintDoneFmt", ok, fail));
                if (left > 0) sb.AppendLine(Fmt("s.MsgStoppedFmt", left));
                foreach (var r in _runRows) sb.AppendLine(r.Name + "\t" + r.PagesText + "\t" + r.Copies + "\t" + r.Status);
                Directory.CreateDirectory(SettingsService.ReportDirectory);
                var path = Path.Combine(SettingsService.ReportDirectory, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
                FileLogger.Write("打印报告：" + path);
            }
            catch (Exception ex) { FileLogger.Write("写打印报告失败：" + ex.Message); }
        }

        /// <summary>加密 PDF：在界面线程弹密码框，取消返回 null（该文件按失败处理）。</summary>
        string AskPdfPassword(string fileName)
        {
            return Dispatcher.Invoke(() =>
            {
                var w = new PdfPasswordWindow(fileName, null);
                if (IsVisible) w.Owner = this;
                return w.ShowDialog() == true ? w.Password : null;
            });
        }

        // ========= 上锁 =========

        void SetControlsBusy(bool busy)
        {
            _busy = busy;
            foreach (var n in LockNames) if (FindName(n) is UIElement el) el.IsEnabled = !busy;
            BtnStop.IsEnabled = busy;
            // 行内勾选、份数、范围、修改、重试与表头全选都绑在 PrintLock.Idle 上；表格本身不锁，照常滚动。
            PrintLock.Instance.Set(busy);
            AllowDrop = !busy;
            _settings.SetPrintBusy(!busy);
        }

        // ========= 进度 =========

        void OnPrintProgress(PrintProgress p)
        {
            if (p == null) return;
            var row = _runRows.FirstOrDefault(r => r.Name == p.FileName) ?? _rows.FirstOrDefault(r => r.Name == p.FileName);
            switch (p.Stage)
            {
                case PrintStage.Failed:
                    _failCount++;
                    if (!string.IsNullOrEmpty(p.Reason)) FileLogger.Write(p.FileName + "：" + p.Reason);
                    row?.SetStatus(string.IsNullOrEmpty(p.Reason) ? L("s.StatusFailedRow") : p.Reason, true, RowStatusKind.Failed);
                    break;
                case PrintStage.Skipped:
                    row?.SetStatus(L("s.StatusSkipped"), false);
                    break;
                case PrintStage.EngineWorking:
                case PrintStage.Printing:
                case PrintStage.Done:
                    if (row == null) break;
                    // 转换后才知道总页数：回填页数列，再按范围判定结论。
                    if (p.Pages > 0) row.SetTotalPages(p.Pages);
                    if (p.Pages > 0 || p.Stage == PrintStage.Done) MarkRangeOutcome(row);
                    else if (!string.IsNullOrEmpty(p.Reason)) row.SetStatus(p.Reason, false, RowStatusKind.ContentOverflow);
                    else row.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                    break;
                default:
                    row?.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                    break;
            }
            RefreshProgressText();
        }

        /// <summary>没有有效页码 → 黄字提示（引擎按全部页打印）；部分超出 → 照打并在日志记一行。</summary>
        void MarkRangeOutcome(RowVm row)
        {
            if (row.IsRangeInvalid)
            {
                row.SetStatus(Fmt("s.StatusRangeInvalidFmt", row.PageTotal), false, RowStatusKind.RangeInvalid);
                return;
            }
            if (row.RangeState == RangeMark.Partial && row.StatusKind != RowStatusKind.Done)
            {
                var v = RangeVerdict.Build(EffectiveOptions.RangeText(row.Override, row.RangeText), row.PageTotal);
                FileLogger.Write(row.Name + "：" + Fmt("s.LogRangeIgnored", v.Ignored));
            }
            row.SetStatus(L("s.StatusDoneRow"), false, RowStatusKind.Done);
        }

        void SetProgress(int total, int baseDone, int runDone)
        {
            _progressTotal = total;
            _progressBase = baseDone;
            _runDone = runDone;
            if (total <= 0) { _failCount = 0; _samples.Clear(); }
            Progress.Maximum = Math.Max(1, total);
            Progress.Value = Math.Min(total, baseDone + runDone);
            RefreshProgressText();
        }

        /// <summary>「第 X / N 个 · 预计剩余 ≈ … · 失败 Z」；失败数单独一个 Run，自带状态红。</summary>
        void RefreshProgressText()
        {
            ProgressText.Inlines.Clear();
            _failRun = null;
            if (_progressTotal <= 0) { _progressText = ""; return; }
            int x = Math.Min(_progressTotal, _progressBase + _runDone + 1);
            var parts = new List<string> { Fmt("s.ProgCount", x, _progressTotal) };
            var eta = EtaText(_progressTotal - _progressBase - _runDone);
            if (eta != null) parts.Add(eta);
            ProgressText.Inlines.Add(new Run(string.Join(" · ", parts)));
            _progressText = string.Join(" · ", parts);
            if (_failCount > 0)
            {
                var failText = Fmt("s.ProgFail", _failCount);
                ProgressText.Inlines.Add(new Run(" · "));
                _failRun = new Run(failText);
                _failRun.SetResourceReference(TextElement.ForegroundProperty, "StatusFailTextBrush");
                ProgressText.Inlines.Add(_failRun);
                _progressText += " · " + failText;
            }
        }

        /// <summary>至少两个单文件耗时样本且彼此接近（变异系数 ≤ 0.5）才给预估；宁缺勿错。</summary>
        string EtaText(int left)
        {
            if (left <= 0 || _samples.Count < 2) return null;
            double mean = _samples.Average();
            double sd = Math.Sqrt(_samples.Sum(s => (s - mean) * (s - mean)) / _samples.Count);
            if (mean <= 0 || sd / mean > 0.5) return null;
            double sec = Math.Round(mean * left);
            var span = sec < 60 ? Fmt("s.EtaSecFmt", sec) : Fmt("s.EtaMinFmt", Math.Ceiling(sec / 60));
            return Fmt("s.ProgEtaFmt", span);
        }

        // ========= 系统队列状态（只读轮询） =========

        async void OnQueueTick(object sender, EventArgs e)
        {
            if (_queueWatch.Count == 0) { _queueTimer.Stop(); return; }
            _queueTimer.Stop();
            foreach (var w in _queueWatch.ToList())
            {
                var st = await Task.Run(() => QueueMonitor.PollJobStatus(w.Printer, w.Row.Name));
                // 认不到作业：超过 1 分钟就不再盯（保持已完成状态）。
                if (st == null) { if (DateTime.Now - w.Since > TimeSpan.FromMinutes(1)) _queueWatch.Remove(w); continue; }
                if (st.State == QueueState.Completed) _queueWatch.Remove(w);
                else if (st.State == QueueState.Failed)
                {
                    _queueWatch.Remove(w);
                    w.Row.SetStatus(QueueReasonText(st.Reason), true, RowStatusKind.Failed);
                }
            }
            if (_queueWatch.Count > 0) _queueTimer.Start();
        }

        static string QueueReasonText(QueueReason r) => r switch
        {
            QueueReason.PaperOut => L("s.QueuePaperOut"),
            QueueReason.Offline => L("s.QueueOffline"),
            _ => L("s.QueueBlocked"),
        };

        // ========= 内容超界状态文案 =========

        /// <summary>单页超界报第几页；多页报数量；仅源文档体检发现时报超出毫米数。没体检（Diag 为空）或没问题返回 false。</summary>
        public static bool OverflowStatusText(PrintJob job, out string text)
        {
            text = "";
            var d = job?.Diag;
            if (d == null) return false;
            var scan = d.Overflow;
            if (scan != null && scan.HasOverflow)
            {
                if (scan.OverflowPageCount == 1)
                {
                    int page = 1;
                    if (scan.Pages != null)
                        for (int i = 0; i < scan.Pages.Count; i++)
                            if (scan.Pages[i].Kind != PageOverflowKind.None) { page = i + 1; break; }
                    text = Fmt("s.StatusOverflowOneFmt", page);
                }
                else text = Fmt("s.StatusOverflowManyFmt", scan.OverflowPageCount);
                return true;
            }
            var src = d.SourceLayout;
            if (src != null && src.Found)
            {
                text = Fmt("s.StatusSourceWideFmt", src.OverMm.ToString("0.0"));
                return true;
            }
            return false;
        }

        // ========= 关窗 =========

        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_exiting) return;
            var mode = SettingsService.CloseBehavior;
            if (mode == CloseBehavior.Ask)
            {
                var r = ClosePromptWindow.Show(this, _busy);
                if (r.Cancelled) { e.Cancel = true; return; }
                if (r.Remember) SettingsService.SetCloseBehavior(r.Choice);
                mode = r.Choice;
            }
            if (mode == CloseBehavior.Minimize)
            {
                e.Cancel = true;
                TrayIcon.HideToTray(this);
                return;
            }
            // 真退出：打印中则在当前文件后停下。
            _exiting = true;
            _stopRequested = true;
        }

        void OnClosed(object sender, EventArgs e)
        {
            SettingsService.LanguageChanged -= OnLanguageChanged;
            SettingsService.LastPrinterChanged -= OnLastPrinterChanged;
            _queueTimer.Stop();
            TrayIcon.Dispose();
        }

        /// <summary>托盘菜单「退出」：不再询问，直接退出。</summary>
        void OnTrayExit()
        {
            _exiting = true;
            _stopRequested = true;
            Close();
            Application.Current?.Shutdown();
        }

        // ========= 自检入口 =========

        internal void SetControlsBusyForTest(bool busy) => SetControlsBusy(busy);
        internal bool PrintBusyForTest => _busy;
        internal void FinishPrintForTest(PrintRunResult r) => FinishPrint(r);
        internal void SetProgressForTest(int total, int baseDone, int runDone) => SetProgress(total, baseDone, runDone);
        internal string ProgressTextForTest => _progressText;
        internal Color? ProgressFailColorForTest => (_failRun?.Foreground as SolidColorBrush)?.Color;
        internal void AddFileSampleForTest(double sec) { _samples.Add(sec); RefreshProgressText(); }
        internal void ResetFileSamplesForTest() { _samples.Clear(); RefreshProgressText(); }
        internal void PrintProgressForTest(PrintProgress p) => OnPrintProgress(p);
        internal int ProgressTotalForTest { get => _progressTotal; set => _progressTotal = value; }
        internal int ProgressBaseForTest => _progressBase;
        internal void SetRemainingForTest(List<RowVm> rows) => _remaining = rows;
    }
}
