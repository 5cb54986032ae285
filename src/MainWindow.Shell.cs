/*
 * Builds the main window shell. The file grid is bound to an observable row collection, and the
 * history, settings and about pages are created once and hosted beside the print panel, with
 * navigation only toggling their visibility. Adding files from dialogs, folders, drag-drop or
 * Ctrl+V all goes through AddFiles, which turns each path into a row through FileClassifier and
 * refuses work while _busy is set. The printer box and SettingsService mirror each other, and
 * _printerSyncing stops a programmatic selection from being written back. Layout helpers stretch
 * the name column to the grid viewport and open the page-range bubble above or below its box.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace BatchPrintCN
{
    /// <summary>
    /// 主窗口：左侧导航 + 打印任务页（文件列表、打印机、进度）+ 历史 / 设置 / 关于三页。
    /// 三页随窗口一起建好，切换只改可见性。
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>打印中上锁的八个控件；第九个「停止」反向（见 SetControlsBusy）。</summary>
        static readonly string[] LockNames =
            { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "PrinterBox", "BtnPrintSetup", "BtnStart" };

        /// <summary>
        /// The single list behind the grid; removal, clearing, header check state and column
        /// filling all read it directly.
        /// </summary>
        readonly ObservableCollection<RowVm> _rows = new ObservableCollection<RowVm>();
        readonly HistoryPage _history;
        readonly SettingsPage _settings;
        readonly AboutPage _about;
        /// <summary>
        /// A cached reference to the header check box, kept as a fallback when UpdateHeaderCheck
        /// cannot find it by name after the header template is rebuilt.
        /// </summary>
        System.Windows.Controls.CheckBox _headerCheck;
        /// <summary>
        /// True while this code changes PrinterBox itself, so OnPrinterChanged does not save that
        /// programmatic choice as the user's last printer.
        /// </summary>
        bool _printerSyncing;
        /// <summary>
        /// Coalesces star-fill requests: only one dispatcher callback is queued at a time, however
        /// many size, scroll or row events arrive first.
        /// </summary>
        bool _starFillPending;

        public MainWindow()
        {
            InitializeComponent();
            // The grid is bound before any rows exist, so later adds show up through collection
            // change notifications.
            Grid.ItemsSource = _rows;
            // 历史页须在首次切换前就在可视树里，故三页都在构造时建好。
            _history = new HistoryPage();
            HistoryHost.Child = _history;
            _settings = new SettingsPage();
            SettingsHost.Child = _settings;
            _about = new AboutPage();
            AboutHost.Child = _about;
            // Column headers and the printer list are filled before the settings events are
            // hooked, so this first fill cannot re-enter those handlers.
            RefreshHeaders();
            RefreshPrinters();
            SettingsService.LanguageChanged += OnLanguageChanged;
            SettingsService.LastPrinterChanged += OnLastPrinterChanged;
            // Plain assignment, so this replaces whatever exit handler the tray icon held before.
            TrayIcon.ExitRequested = OnTrayExit;
            // A DispatcherTimer does not tick until Start is called, so creating it here only
            // prepares the two-second queue poll.
            _queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _queueTimer.Tick += OnQueueTick;
        }

        /// <summary>全局打印参数（打印设置弹窗原地改写）。</summary>
        public PrintOptions ActiveOptions { get; } = new PrintOptions();
        /// <summary>
        /// Yields an empty string, never null, when nothing is selected, for example when no
        /// printers are installed.
        /// </summary>
        public string ActivePrinterName => PrinterBox.SelectedItem as string ?? "";
        public SettingsPage PageSettings => _settings;

        // ========= 导航 =========

        void OnNavInvoked(object sender, NavigationViewItem item) => ShowPanel(item?.Tag as string);

        void ShowPanel(string tag)
        {
            // A null or unknown tag returns early and leaves the current panel shown.
            if (tag != "print" && tag != "history" && tag != "settings" && tag != "about") return;
            PrintPanel.Visibility = tag == "print" ? Visibility.Visible : Visibility.Collapsed;
            HistoryHost.Visibility = tag == "history" ? Visibility.Visible : Visibility.Collapsed;
            SettingsHost.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
            AboutHost.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
            // Equals is used instead of == because Tag is an object and may be null.
            foreach (var it in Nav.MenuItems.OfType<NavigationViewItem>()) it.IsActive = Equals(it.Tag, tag);
            // Showing the print panel changes the grid viewport, so the name column is refilled.
            if (tag == "print") RequestStarFill();
        }

        // ========= 添加文件：按钮 / 文件夹 / 拖放 / Ctrl+V 共用 AddFiles 一道闸 =========

        /// <summary>打印中拒绝；每个受支持的文件一行。返回添加后的行数。</summary>
        int AddFiles(IEnumerable<string> paths)
        {
            // The path sequence may be a lazy ExpandPaths iterator, so folder enumeration actually
            // happens inside the loop below. When busy or given null, the current count is
            // returned unchanged.
            if (_busy || paths == null) return _rows.Count;
            foreach (var p in paths)
            {
                PrintJob job;
                // Any exception from classification is treated like an unsupported type, so one
                // bad file cannot stop the rest of the batch.
                try { job = FileClassifier.CreateJob(p); } catch { job = null; }
                // 不支持的类型直接跳过。
                if (job != null) AddRow(job);
            }
            // The header state and column width are updated once per batch, not once per row.
            UpdateHeaderCheck();
            RequestStarFill();
            return _rows.Count;
        }

        /// <summary>
        /// Performs no busy check and no header update; callers that need them do them.
        /// </summary>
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
                // Directory.Exists is false for files and for missing paths alike, so a missing
                // path is passed through and left to FileClassifier.
                if (Directory.Exists(p))
                {
                    string[] files;
                    // GetFiles collects the whole tree before returning, so an access failure
                    // anywhere below drops the entire folder, not just the failing subfolder.
                    try { files = Directory.GetFiles(p, "*", SearchOption.AllDirectories); } catch { continue; }
                    // Sorts on full paths, ignoring case. For example, C:\d\A\z.pdf sorts before
                    // C:\d\b.pdf, because A and b are compared as a and b.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files) yield return f;
                }
                else yield return p;
            }
        }

        void OnAddFiles(object sender, RoutedEventArgs e)
        {
            // The filter string is the localized label followed by a single all-files pattern.
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = L("s.BtnAddFiles"), Filter = L("s.FileFilterAll") + "|*.*" };
            if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
        }

        void OnAddFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Multiselect = true, Title = L("s.BtnAddFolder") };
            // Each chosen folder is expanded recursively before classification.
            if (dlg.ShowDialog(this) == true) AddFiles(ExpandPaths(dlg.FolderNames));
        }

        void OnDragOver(object sender, DragEventArgs e)
        {
            // The drop effect shows Copy only for file drops while not printing; anything else
            // shows None.
            e.Effects = !_busy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            // No busy check here because AddFiles makes it, so a drop during printing adds
            // nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(ExpandPaths(paths));
            e.Handled = true;
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 输入框里的 Ctrl+V 照常粘贴文字；只有剪贴板里是文件时才当作添加。
            if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // A text box with focus keeps Ctrl+V for pasting text.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
            try
            {
                // Clipboard calls can throw; the surrounding catch leaves the key unhandled in
                // that case.
                if (!Clipboard.ContainsFileDropList()) return;
                // ToList copies the file list out of the clipboard collection before folders are
                // expanded.
                AddFiles(ExpandPaths(Clipboard.GetFileDropList().Cast<string>().ToList()));
                // Marked handled only after files were taken, so a clipboard holding text lets
                // Ctrl+V continue normally.
                e.Handled = true;
            }
            catch { }
        }

        void OnRemove(object sender, RoutedEventArgs e)
        {
            // The checked rows are copied first, because removing from _rows while enumerating it
            // would throw.
            foreach (var r in _rows.Where(r => r.Checked).ToList()) _rows.Remove(r);
            // Keeps the pending-print list in step with the grid by dropping rows that were just
            // removed; does nothing when it is null.
            _remaining?.RemoveAll(r => !_rows.Contains(r));
            UpdateHeaderCheck();
        }

        void OnClear(object sender, RoutedEventArgs e)
        {
            // Clearing also drops the pending list and zeroes the progress, unlike OnRemove.
            _rows.Clear();
            _remaining = null;
            SetProgress(0, 0, 0);
            UpdateHeaderCheck();
        }

        // ========= 打印机 =========

        void RefreshPrinters()
        {
            // Items.Clear and the reselection below both raise SelectionChanged; the flag keeps
            // those events from overwriting the saved printer.
            _printerSyncing = true;
            try
            {
                PrinterBox.Items.Clear();
                try
                {
                    // On an enumeration failure the list keeps whatever was added before the
                    // error, and the failure is logged.
                    foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) PrinterBox.Items.Add(p);
                }
                catch (Exception ex) { FileLogger.Write("枚举打印机失败：" + ex.Message); }
                var last = SettingsService.LastPrinter;
                // The saved printer is restored only if it is still installed; otherwise the first
                // printer is used, and an empty list leaves nothing selected.
                if (last != null && PrinterBox.Items.Contains(last)) PrinterBox.SelectedItem = last;
                else if (PrinterBox.Items.Count > 0) PrinterBox.SelectedIndex = 0;
            }
            finally { _printerSyncing = false; }
        }

        void OnRefreshPrinters(object sender, RoutedEventArgs e) => RefreshPrinters();

        void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_printerSyncing) return;
            // Only user-driven selections get here, and they are saved as the last printer.
            if (PrinterBox.SelectedItem is string cur) SettingsService.SetLastPrinter(cur);
        }

        // 设置页改选打印机 → 这里同步显示。
        void OnLastPrinterChanged()
        {
            var last = SettingsService.LastPrinter;
            // Returning when the printer is already shown stops a loop between SetLastPrinter and
            // this handler.
            if (last == null || string.Equals(last, PrinterBox.SelectedItem as string, StringComparison.Ordinal)) return;
            _printerSyncing = true;
            // A saved printer that is missing from the list leaves the current selection
            // unchanged.
            try { if (PrinterBox.Items.Contains(last)) PrinterBox.SelectedItem = last; }
            finally { _printerSyncing = false; }
        }

        // ========= 弹窗入口 =========

        async void OnPrintSetup(object sender, RoutedEventArgs e) => await OpenPrintSetupAsync();

        async Task OpenPrintSetupAsync()
        {
            var r = await PrintSettingsPanel.ShowAsync(ActiveOptions, ActivePrinterName);
            // The template name is taken only when the dialog reports Ok; a cancelled dialog keeps
            // the old name.
            if (r.Ok) _templateName = r.AppliedTemplateName;
        }

        async void OnEditRow(object sender, RoutedEventArgs e)
        {
            // Editing is refused while printing; the button's Tag carries the row it belongs to.
            if (_busy || (sender as FrameworkElement)?.Tag is not RowVm row) return;
            await RowParamsPanel.ShowAsync(this, row);
        }

        void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击输入框、按钮、勾选框是在编辑，不开预览。
            var src = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element and stops at the grid itself, so clicks outside a
            // row do nothing.
            for (var d = src; d != null && d != Grid; d = VisualTreeHelper.GetParent(d))
            {
                // ButtonBase also covers check boxes, so double-clicking a row's check box or
                // buttons does not open a preview.
                if (d is System.Windows.Controls.Primitives.TextBoxBase || d is ButtonBase) return;
                if (d is DataGridRow dr && dr.Item is RowVm row) { CreatePreviewWindow(row).Show(); return; }
                // VisualTreeHelper.GetParent accepts only visuals, so reaching a content element
                // such as a text run ends the walk without a preview.
                if (d is not Visual) return;
            }
        }

        /// <summary>
        /// The owner is set only when this window is visible; a preview created while the main
        /// window is hidden opens without an owner.
        /// </summary>
        internal PreviewWindow CreatePreviewWindow(RowVm row) => new PreviewWindow(row, ActiveOptions) { Owner = IsVisible ? this : null };

        // ========= 表头全选 =========

        void OnHeaderCheckLoaded(object sender, RoutedEventArgs e)
        {
            _headerCheck = sender as System.Windows.Controls.CheckBox;
            UpdateHeaderCheck();
        }

        /// <summary>按行状态决定：全部勾上 → 全部取消；否则（无/部分）→ 全部勾上。不看表头自身的 IsChecked。</summary>
        void OnHeaderCheckClick(object sender, RoutedEventArgs e)
        {
            _headerCheck = sender as System.Windows.Controls.CheckBox ?? _headerCheck;
            // For example, with 3 rows and 2 checked, all is false and every row becomes checked;
            // with all 3 checked, every row is cleared. An empty grid changes nothing.
            bool all = _rows.Count > 0 && _rows.All(r => r.Checked);
            foreach (var r in _rows) r.Checked = !all;
            UpdateHeaderCheck();
        }

        /// <summary>
        /// The row binding has already changed Checked, so only the header needs recomputing.
        /// </summary>
        void OnRowCheckClick(object sender, RoutedEventArgs e) => UpdateHeaderCheck();

        /// <summary>表头三态：全勾 true / 全不勾 false / 部分 null（空表 false）。</summary>
        void UpdateHeaderCheck()
        {
            // 表头模板可能被重建，每次按名字现取，取不到再用点击时记下的那个。
            _headerCheck = FindNamed<System.Windows.Controls.CheckBox>(Grid, "HeaderCheck") ?? _headerCheck;
            // Null until the header template has loaded; the call from OnHeaderCheckLoaded covers
            // that first state.
            if (_headerCheck == null) return;
            int n = _rows.Count(r => r.Checked);
            // For example, 2 of 5 checked gives null, which shows as indeterminate.
            _headerCheck.IsChecked = n == 0 ? false : n == _rows.Count ? true : null;
        }

        // ========= 语言切换 =========

        void OnLanguageChanged()
        {
            // SetLanguage 先于 App.ApplyLanguage 触发本事件，所以排到资源换好之后再取文案。
            Dispatcher.BeginInvoke(new Action(RefreshLanguageTexts), DispatcherPriority.Loaded);
        }

        void RefreshLanguageTexts()
        {
            // Run after the resource swap, so every text re-reads the new language.
            RefreshHeaders();
            foreach (var r in _rows) r.RefreshTextsForLanguage();
            RefreshProgressText();
            RequestStarFill();
        }

        void RefreshHeaders()
        {
            // The null at index 0 matches the check-box column, whose header is the check box
            // itself. The loop starts at 1 and stops at whichever array is shorter.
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
            // Uses the scroll viewer with the widest viewport, which excludes a visible vertical
            // scroll bar.
            var sv = FindScrollViewer(grid);
            double viewport = sv != null && sv.ViewportWidth > 0 ? sv.ViewportWidth
                : grid.ActualWidth - grid.BorderThickness.Left - grid.BorderThickness.Right;
            if (viewport <= 0) return;
            // Hidden columns are left out, so their width goes to the star column.
            double others = grid.Columns.Where(c => c != starCol && c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth);
            // 向下取整，避免亚像素误差留出一条横向滚动。
            double w = Math.Max(starCol.MinWidth, Math.Floor(viewport - others));
            // Example: viewport 800 and other columns 520.4 give floor(279.6) = 279, unless
            // MinWidth is larger. The width is set only when it differs from the current width by
            // half a pixel or more.
            if (Math.Abs(starCol.ActualWidth - w) >= 0.5) starCol.Width = new DataGridLength(w);
        }

        static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            ScrollViewer best = null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                // Does not search inside a found ScrollViewer; it recurses only into other
                // children, and keeps the one with the widest viewport.
                var sv = c as ScrollViewer ?? FindScrollViewer(c);
                if (sv != null && (best == null || sv.ViewportWidth > best.ViewportWidth)) best = sv;
            }
            return best;
        }

        /// <summary>尺寸变化或加载后排一次补宽（合并到 Loaded 优先级，布局完成后执行）。</summary>
        public void RequestStarFill()
        {
            if (_starFillPending) return;
            // Set before queuing so calls made before the callback runs are absorbed into it.
            _starFillPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before filling, so a size change caused by the fill can queue one more
                // pass.
                _starFillPending = false;
                // Loaded priority runs after the pending layout pass, so ActualWidth values are
                // current.
                FillStarColumn(Grid, ColName);
            }), DispatcherPriority.Loaded);
        }

        void OnGridSizeChanged(object sender, SizeChangedEventArgs e) => RequestStarFill();
        void OnGridLoaded(object sender, RoutedEventArgs e) => RequestStarFill();

        // 竖向滚动条出现/消失会改变视口宽，表格自身尺寸却不变。
        void OnGridScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only width changes matter; vertical scrolling alone changes nothing here.
            if (e.ViewportWidthChange != 0) RequestStarFill();
        }

        // ========= 页码范围气泡 =========

        public static Popup RangeBubbleOf(System.Windows.Controls.TextBox rangeBox)
            => (rangeBox?.Parent as System.Windows.Controls.Panel)?.Children.OfType<Popup>().FirstOrDefault();

        /// <summary>
        /// The bubble is the Popup that sits in the same panel as the range box. The 2 DIP offset
        /// leaves a small gap on the side it opens toward.
        /// </summary>
        public static void OpenRangeBubble(System.Windows.Controls.TextBox box, bool above)
        {
            var pop = RangeBubbleOf(box);
            // A box without a sibling popup is ignored.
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
                    // Measuring with infinite space gives the bubble's natural height before it
                    // has ever been shown.
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // PointToScreen returns device pixels; TransformFromDevice converts them to
                    // DIPs so they compare with SystemParameters.WorkArea. Example: anchor bottom
                    // 1000, bubble 80 and work-area bottom 1040 give 1000 + 80 + 8 = 1088 > 1040,
                    // so the bubble opens above.
                    var bottom = src.CompositionTarget.TransformFromDevice.Transform(box.PointToScreen(new Point(0, box.ActualHeight)));
                    above = PopupAbove(bottom.Y, SystemParameters.WorkArea.Bottom, child.DesiredSize.Height);
                }
            }
            catch { }
            // Any failure while measuring leaves above false, so the bubble opens below.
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
            // Falls back to the key itself when the resource is missing, is not a string or the
            // lookup throws.
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        /// <summary>
        /// Plain text replacement. Convert.ToString(null) gives an empty string, so an omitted
        /// second argument blanks {1}.
        /// </summary>
        static string Fmt(string key, object a0, object a1 = null)
            => L(key).Replace("{0}", Convert.ToString(a0)).Replace("{1}", Convert.ToString(a1));

        // ========= 自检入口 =========

        internal void UpdateLayoutForTest(double w = 1120, double h = 700)
        {
            // Lays out the window's content at a fixed size without showing the window.
            Width = w; Height = h;
            var fe = Content as FrameworkElement;
            if (fe != null)
            {
                fe.Measure(new Size(w, h));
                fe.Arrange(new Rect(0, 0, w, h));
            }
            UpdateLayout();
            (fe ?? Root).UpdateLayout();
            // Fills the column directly instead of queuing it, then lays out again so the new
            // width is applied.
            FillStarColumn(Grid, ColName);
            (fe ?? Root).UpdateLayout();
        }

        internal void ShowPanelForTest(string tag) => ShowPanel(tag);
        /// <summary>
        /// AddRow does not touch the header, so this entry point updates it after adding.
        /// </summary>
        internal RowVm AddRowForTest(PrintJob job) { var r = AddRow(job); UpdateHeaderCheck(); return r; }
        internal int AddFilesForTest(IEnumerable<string> paths) => AddFiles(paths);
        internal List<RowVm> RowsForTest => _rows.ToList();
        internal int RowTotalForTest => _rows.Count;
        internal void UpdateStatusForTest() { UpdateHeaderCheck(); RefreshHeaders(); }

        internal System.Windows.Controls.TextBox RangeBoxForTest(RowVm row)
        {
            // The container is null when the row has not been generated, for example when it is
            // virtualized out of view.
            var dr = Grid.ItemContainerGenerator.ContainerFromItem(row) as DataGridRow;
            return dr == null ? null : FindNamed<System.Windows.Controls.TextBox>(dr, "RangeBox");
        }

        /// <summary>
        /// A depth-first search that returns the first match in child order.
        /// </summary>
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
}
