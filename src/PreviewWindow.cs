/*
 * Shows a print preview of one row. The constructor builds the whole layout in code (toolbar,
 * thumbnail strip, scrollable page sheet, and a page and zoom bar) and starts an asynchronous
 * load. The load gets the PDF and its overflow scan off the UI thread, then Load opens the PDF
 * with PdfiumFile, takes the page list from PrintPlan, queues thumbnails and renders the current
 * page. Paging, zoom buttons, Ctrl+wheel and shortcuts all end in Render and UpdateBar, which
 * redraw the bitmap at a zoom-based DPI, redraw the overflow overlay and refresh the readouts.
 * _loadTicket ties queued work to one load, so work from an older load or a closed window is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>
    /// 打印预览：只显示将要打印的页（页序与打印同源：PrintPlan），缩略图条 + 页面视口 + 信息条；
    /// 缩放 25–400%（Ctrl+滚轮以指针为锚、Ctrl+0 适合页面、Ctrl+1 实际大小），PgUp/PgDn 翻页；
    /// 超界页叠红斜纹 + 版心虚线框 + 类型标签（数值取 PageOverflowScanner 同一份结果）。
    /// Office 文档走 PreviewCache，与打印同一条转换通道，第二次打开不再转换。
    /// </summary>
    public class PreviewWindow : Window
    {
        /// <summary>
        /// Stops used by ZoomStep. For example, from 110% a step up goes to 125 and a step down
        /// goes to 100.
        /// </summary>
        static readonly double[] ZoomSteps = { 25, 33, 50, 67, 75, 100, 125, 150, 200, 250, 300, 400 };
        const double MinZoom = 25, MaxZoom = 400;
        const double BandMm = PageOverflowScanner.BandMm;  // 不可打印带宽（与扫描器同口径）
        const double ThumbWidth = 110;

        readonly RowVm _row;
        readonly PrintOptions _opt;
        /// <summary>
        /// Owned by this window: it is disposed before each new load and when the window closes.
        /// </summary>
        PdfiumFile _doc;
        /// <summary>
        /// May be null or not scanned; the info line and the overlay then add nothing.
        /// </summary>
        OverflowScan _scan;
        /// <summary>
        /// Incremented for each load and on close. Queued callbacks compare the value they captured
        /// and give up on a mismatch.
        /// </summary>
        int _loadTicket;
        double _zoom = 100;
        /// <summary>
        /// While true, the zoom is recomputed on each page change and resize; any explicit zoom
        /// clears it.
        /// </summary>
        bool _fit = true;

        readonly ScrollViewer _pageScroll;
        readonly Grid _sheet;
        readonly Image _pageImage;
        readonly Canvas _overlay;
        readonly TextBlock _pageReadout, _zoomReadout, _infoText, _messageText;
        readonly Button _prev, _next, _addQueue;

        /// <summary>将打印的源页（0 起），按打印顺序。</summary>
        public List<int> Pages { get; private set; } = new List<int>();
        /// <summary>当前显示的是 Pages 里的第几项。</summary>
        public int ShownIndex { get; private set; }
        public ItemsControl Thumbs { get; }

        internal string PageReadoutForTest => _pageReadout.Text;
        internal string ZoomReadoutForTest => _zoomReadout.Text;
        internal bool PrevPageEnabledForTest => _prev.IsEnabled;
        internal bool NextPageEnabledForTest => _next.IsEnabled;
        internal double ZoomPercentForTest => _zoom;
        /// <summary>
        /// Test counters recorded at the end of each Render call.
        /// </summary>
        internal double LastRenderDpiForTest { get; private set; }
        internal int RerenderCountForTest { get; private set; }
        internal bool FitModeForTest => _fit;
        internal ScrollViewer PageScrollForTest => _pageScroll;
        internal double SheetWidthForTest => _sheet.Width;

        /// <summary>出图 DPI 跟着缩放走：200% 按 192 DPI 重新出图，而不是拉伸旧位图。</summary>
        public static double RenderDpi(double zoomPct) => 96.0 * zoomPct / 100.0;

        /// <param name="row">要预览的行（「加入打印队列」勾选它）。</param>
        /// <param name="globalOptions">全局打印参数；与行覆盖合成后决定范围 / 奇偶 / 小册子页序。</param>
        public PreviewWindow(RowVm row, PrintOptions globalOptions)
        {
            _row = row;
            // The row's override is merged with the global options here once, and a null global
            // set is replaced by defaults. Page order is derived from these merged options.
            _opt = EffectiveOptions.Resolve(globalOptions ?? new PrintOptions(), row?.Override);
            Title = L("s.PvTitle") + (row != null ? " - " + row.Name : "");
            Width = 1080; Height = 720; MinWidth = 720; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A resource reference, not a copied brush, so the background follows theme resource
            // changes.
            SetResourceReference(BackgroundProperty, "WindowBgBrush");

            var root = new DockPanel();

            // —— 顶栏：提示文字 + 加入打印队列 ——
            var top = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
            _addQueue = new Button { MinWidth = 120, Height = 30, Padding = new Thickness(12, 0, 12, 0) };
            // Texts bound by resource reference follow language switches without rebuilding the
            // window.
            _addQueue.SetResourceReference(ContentProperty, "s.PvAddToQueue");
            _addQueue.SetResourceReference(StyleProperty, "BtnPrimary");
            _addQueue.Click += (s, e) => AddToQueue();
            DockPanel.SetDock(_addQueue, Dock.Right);
            top.Children.Add(_addQueue);
            _infoText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _infoText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            top.Children.Add(_infoText);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            // —— 信息条：左 翻页组，右 缩放组 ——
            var bar = new DockPanel { Margin = new Thickness(12, 6, 12, 8) };
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            // Prev and Next pass indexes that may be out of range; GoToPage ignores them.
            _prev = BarButton("s.PvPrev", null, (s, e) => GoToPage(ShownIndex - 1));
            _pageReadout = BarText(96);
            _next = BarButton("s.PvNext", null, (s, e) => GoToPage(ShownIndex + 1));
            left.Children.Add(_prev); left.Children.Add(_pageReadout); left.Children.Add(_next);
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var zoomOut = BarButton(null, "−", (s, e) => ZoomStep(-1, null));
            zoomOut.SetResourceReference(ToolTipProperty, "s.PvZoomOut");
            _zoomReadout = BarText(112);
            var zoomIn = BarButton(null, "＋", (s, e) => ZoomStep(+1, null));
            zoomIn.SetResourceReference(ToolTipProperty, "s.PvZoomIn");
            right.Children.Add(zoomOut); right.Children.Add(_zoomReadout); right.Children.Add(zoomIn);
            right.Children.Add(BarButton("s.PvFit", null, (s, e) => SetFit()));
            // Actual size means 100%, which also leaves fit mode.
            right.Children.Add(BarButton("s.PvActual", null, (s, e) => SetZoom(100, null)));
            DockPanel.SetDock(left, Dock.Left);
            bar.Children.Add(left); bar.Children.Add(right);
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);

            // —— 缩略图条 ——
            Thumbs = new ItemsControl { Margin = new Thickness(8) };
            var thumbScroll = new ScrollViewer { Content = Thumbs, Width = ThumbWidth + 40, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            thumbScroll.SetResourceReference(BackgroundProperty, "CardBgBrush");
            DockPanel.SetDock(thumbScroll, Dock.Left);
            root.Children.Add(thumbScroll);

            // —— 页面视口：纸面（位图 + 超界标注层）居中，放大后可横向 / 纵向滚动 ——
            _pageImage = new Image { Stretch = Stretch.Fill };
            // Not hit-testable, so clicks pass through the overlay. ClipToBounds keeps stripes and
            // labels inside the sheet.
            _overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            // The white background shows the paper before the bitmap arrives.
            _sheet = new Grid { Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.White };
            _sheet.Children.Add(_pageImage); _sheet.Children.Add(_overlay);
            _messageText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) };
            _messageText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            _messageText.Text = L("s.PvLoading");
            var area = new Grid();
            area.Children.Add(_sheet); area.Children.Add(_messageText);
            _pageScroll = new ScrollViewer { Content = area, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            // Uses a fixed light grey when the resource is missing.
            _pageScroll.Background = (Brush)Application.Current?.TryFindResource("PreviewAreaBrush") ?? new SolidColorBrush(Color.FromRgb(0xF0, 0xF2, 0xF5));
            _pageScroll.PreviewMouseWheel += (s, e) =>
            {
                // 不按 Ctrl 的滚轮交还 ScrollViewer 做页内滚动（不翻页）。
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                // Only Ctrl+wheel is taken; the anchor is the pointer position relative to the
                // viewport.
                if (ctrl) { Wheel(e.Delta, true, e.GetPosition(_pageScroll)); e.Handled = true; }
            };
            // Resizing refits only in fit mode; a fixed zoom keeps its value.
            _pageScroll.SizeChanged += (s, e) => { if (_fit && _doc != null) SetFit(); };
            root.Children.Add(_pageScroll);

            Content = root;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Handled
            // follows the result, so keys that are not used keep routing.
            PreviewKeyDown += (s, e) => e.Handled = HandleKey((Keyboard.Modifiers & ModifierKeys.Control) != 0, e.Key == Key.System ? e.SystemKey : e.Key);
            // Bumping the ticket makes the in-flight load and any queued thumbnail callbacks
            // discard their results before the document is disposed.
            Closed += (s, e) => { _loadTicket++; _doc?.Dispose(); _doc = null; };
            // The first update shows zero pages and disabled paging until a load completes.
            UpdateBar();
            // With no row, nothing loads and the loading message stays.
            if (row != null) LoadRowAsync();
        }

        static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        Button BarButton(string key, string glyph, RoutedEventHandler click)
        {
            var b = new Button { Height = 28, MinWidth = glyph != null ? 32 : 72, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(10, 0, 10, 0) };
            if (key != null) b.SetResourceReference(ContentProperty, key); else b.Content = glyph;
            b.SetResourceReference(StyleProperty, "BtnOutline");
            b.Click += click;
            return b;
        }

        static TextBlock BarText(double minWidth)
        {
            var t = new TextBlock { MinWidth = minWidth, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            return t;
        }

        // ---------- 载入 ----------

        /// <summary>行 → 预览 PDF（PDF 原件；Office/图片经 PreviewCache 与打印同通道转换）→ 扫描 → 显示。</summary>
        async void LoadRowAsync()
        {
            int ticket = ++_loadTicket;
            var job = _row.Job;
            string pdf = null, error = null;
            bool fromCache = false;
            OverflowScan scan = null;
            try
            {
                // Conversion and scanning run off the UI thread; pdf, scan and error are captured
                // locals that are read after the await.
                await Task.Run(() =>
                {
                    pdf = PreviewCache.EnsurePdf(job, m => FileLogger.Write(m), out fromCache, out error);
                    // An overflow result already on the job is reused instead of scanning again.
                    if (pdf != null) scan = job.Diag?.Overflow ?? PageOverflowScanner.Scan(pdf);
                });
            }
            catch (Exception ex) { error = ex.Message; }
            if (ticket != _loadTicket) return;   // 已关窗或已改由 LoadForTest 载入
            FileLogger.Write("预览：" + job.Name + (pdf == null ? " 失败：" + error : fromCache ? "（缓存命中，未重新转换）" : ""));
            // A failed conversion shows the error text, or an empty string when there is none.
            if (pdf == null) { ShowMessage(L("s.PvFailedFmt").Replace("{0}", error ?? "")); return; }
            Load(pdf, scan, null);
        }

        /// <summary>测试入口：直接载入一份 PDF 与它的扫描结果；order 为空时按打印计划出页序。</summary>
        internal void LoadForTest(string pdf, OverflowScan scan, IList<int> order)
        {
            _loadTicket++;
            Load(pdf, scan, order);
        }

        void Load(string pdf, OverflowScan scan, IList<int> order)
        {
            // The previous document is released before opening another, so a reload does not keep
            // two files open.
            _doc?.Dispose(); _doc = null;
            _scan = scan;
            // If opening fails, _doc stays null, so paging, zoom and rendering all do nothing.
            try { _doc = PdfiumFile.Open(pdf); }
            catch (Exception ex) { ShowMessage(L("s.PvFailedFmt").Replace("{0}", ex.Message)); return; }
            int n = _doc.PageCount;
            // An explicit order is used as given; otherwise the order comes from the row's range
            // text and the merged options, exactly as for printing.
            var seq = order ?? PrintPlan.PageSequence(n, _row?.RangeText, _row?.Override, _opt).ToList();
            // Out-of-range indexes are dropped. For example, with 3 pages the sequence [0, 5, 2]
            // becomes [0, 2].
            Pages = seq.Where(i => i >= 0 && i < n).ToList();
            if (Pages.Count == 0) Pages = Enumerable.Range(0, n).ToList();   // 与打印一致：空集回退全部
            // Reached only when the document has no pages at all.
            if (Pages.Count == 0) { ShowMessage(L("s.PvNoPages")); return; }
            _messageText.Visibility = Visibility.Collapsed;
            _infoText.Text = InfoLine();
            BuildThumbs();
            ShownIndex = 0;
            // Fit mode sizes to the first page to be shown; a fixed zoom carries over from before
            // the load.
            if (_fit) _zoom = FitZoom();
            Render();
            UpdateBar();
        }

        void ShowMessage(string text)
        {
            _messageText.Text = text;
            _messageText.Visibility = Visibility.Visible;
            // Hiding the sheet and emptying Pages makes UpdateBar disable paging and show 0 of 0.
            _sheet.Visibility = Visibility.Collapsed;
            Pages = new List<int>();
            UpdateBar();
        }

        // 顶栏：将打印页数 + 纸张 + 超界页数。
        string InfoLine()
        {
            var s = L("s.PvPrintPagesFmt").Replace("{0}", Pages.Count.ToString());
            // Paper size and overflow count are added only from a completed scan.
            if (_scan != null && _scan.Scanned)
            {
                if (!string.IsNullOrEmpty(_scan.PaperText)) s += " · " + _scan.PaperText;
                if (_scan.HasOverflow) s += " · " + L("s.PvOverflowFmt").Replace("{0}", _scan.OverflowPageCount.ToString());
            }
            return s;
        }

        // ---------- 缩略图 ----------

        void BuildThumbs()
        {
            Thumbs.Items.Clear();
            for (int i = 0; i < Pages.Count; i++)
            {
                // A copy per loop pass, so each click handler and render callback keeps its own
                // index.
                int idx = i;
                var img = new Image { Width = ThumbWidth, Stretch = Stretch.Uniform };
                var border = new Border { Child = img, BorderThickness = new Thickness(1), Padding = new Thickness(2), Background = Brushes.White, Cursor = Cursors.Hand };
                border.SetResourceReference(Border.BorderBrushProperty, "GridLineBrush");
                border.MouseLeftButtonUp += (s, e) => GoToPage(idx);
                // The label is the 1-based source page, not the position. For example, printing
                // pages [2, 0] gives labels 3 and 1.
                var label = new TextBlock { Text = (Pages[i] + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 8) };
                label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                var item = new StackPanel();
                item.Children.Add(border); item.Children.Add(label);
                Thumbs.Items.Add(item);
                // 缩略图低优先级逐张出，不挡首屏。
                int ticket = _loadTicket;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Skipped if a newer load or a close has happened since it was queued.
                    if (ticket != _loadTicket || _doc == null) return;
                    try
                    {
                        var size = _doc.GetPageSizePt(Pages[idx]);
                        // The DPI is chosen so the bitmap is ThumbWidth pixels wide: width in
                        // points × dpi / 72 = 110. An A4 width of 595 pt gives about 13.3 DPI, and
                        // Math.Max(1, …) guards a zero width.
                        img.Source = RenderBitmap(Pages[idx], (float)(ThumbWidth * 72.0 / Math.Max(1, size.Width)));
                    }
                    catch { }
                }));
            }
        }

        void UpdateThumbHighlight()
        {
            // Falls back to a fixed blue when the accent resource is missing.
            var accent = (Brush)Application.Current?.TryFindResource("AccentBrush") ?? Brushes.DodgerBlue;
            for (int i = 0; i < Thumbs.Items.Count; i++)
            {
                // Items that are not a StackPanel with a Border first are skipped.
                if ((Thumbs.Items[i] as StackPanel)?.Children[0] is not Border b) continue;
                bool on = i == ShownIndex;
                b.BorderThickness = new Thickness(on ? 3 : 1);
                // The current thumbnail is scrolled into view; others get the themed brush back by
                // resource reference.
                if (on) { b.BorderBrush = accent; b.BringIntoView(); }
                else b.SetResourceReference(Border.BorderBrushProperty, "GridLineBrush");
            }
        }

        // ---------- 翻页 ----------

        /// <summary>跳到 Pages 的第 idx 项；越界不动（不环绕、不夹取）。保留当前缩放，按同一缩放重新出图。</summary>
        public void GoToPage(int idx)
        {
            // Out-of-range indexes and an unloaded document leave the view as it is.
            if (idx < 0 || idx >= Pages.Count || _doc == null) return;
            ShownIndex = idx;
            // Pages may differ in size, so fit mode recomputes the zoom for the new page.
            if (_fit) _zoom = FitZoom();
            Render();
            UpdateBar();
            // Each page change starts at the top of the page.
            _pageScroll.ScrollToVerticalOffset(0);
        }

        void UpdateBar()
        {
            int n = Pages.Count;
            // Shows 0 of 0 when there are no pages instead of 1 of 0.
            _pageReadout.Text = L("s.PvPageFmt").Replace("{0}", n == 0 ? "0" : (ShownIndex + 1).ToString()).Replace("{1}", n.ToString());
            _zoomReadout.Text = L("s.PvZoomFmt").Replace("{0}", Math.Round(_zoom).ToString());
            _prev.IsEnabled = n > 0 && ShownIndex > 0;
            _next.IsEnabled = n > 0 && ShownIndex < n - 1;
            // Enabled whenever there is a row, even when loading failed.
            _addQueue.IsEnabled = _row != null;
            UpdateThumbHighlight();
        }

        // ---------- 缩放 ----------

        internal void ZoomToForTest(double pct) => SetZoom(pct, null);

        void SetFit()
        {
            _fit = true;
            // Fit mode stays on without a document, so the next Load fits.
            if (_doc == null || Pages.Count == 0) { UpdateBar(); return; }
            _zoom = FitZoom();
            Render();
            UpdateBar();
        }

        /// <summary>整页放进视口的缩放值（视口未布局时按 100%）。</summary>
        double FitZoom()
        {
            if (_doc == null || Pages.Count == 0) return 100;
            var pt = _doc.GetPageSizePt(Pages[ShownIndex]);
            // Falls back to ActualWidth and ActualHeight before the scroll viewer has measured its
            // viewport.
            double vw = _pageScroll.ViewportWidth > 0 ? _pageScroll.ViewportWidth : _pageScroll.ActualWidth;
            double vh = _pageScroll.ViewportHeight > 0 ? _pageScroll.ViewportHeight : _pageScroll.ActualHeight;
            // A viewport of 40 DIP or less, or a page with no size, gives 100%.
            if (vw <= 40 || vh <= 40 || pt.Width <= 0 || pt.Height <= 0) return 100;
            // 36 DIP is reserved in each direction for the sheet margin. Example: an 800×600
            // viewport and A4 (595×842 pt, about 793×1123 DIP) give min(764/793, 564/1123) × 100 ≈
            // 50.2%.
            double z = Math.Min((vw - 36) / (pt.Width * 96 / 72), (vh - 36) / (pt.Height * 96 / 72)) * 100;
            // The result is clamped to 25–400%.
            return Math.Max(MinZoom, Math.Min(MaxZoom, z));
        }

        /// <summary>设缩放（退出适合页面）；anchor 为视口内的锚点，缩放前后锚点下的纸面位置不动。</summary>
        void SetZoom(double pct, Point? anchor)
        {
            // Out-of-range requests are clamped; for example, 500 becomes 400.
            pct = Math.Max(MinZoom, Math.Min(MaxZoom, pct));
            double old = _zoom;
            _fit = false;
            _zoom = pct;
            // Without a document the zoom is only stored; since fit is now off, Load keeps it.
            if (_doc == null || Pages.Count == 0) { UpdateBar(); return; }
            // With no pointer anchor, the viewport centre stays fixed.
            var a = anchor ?? new Point(_pageScroll.ViewportWidth / 2, _pageScroll.ViewportHeight / 2);
            // The offsets are read before Render resizes the sheet.
            double ox = _pageScroll.HorizontalOffset, oy = _pageScroll.VerticalOffset;
            Render();
            UpdateBar();
            // The layout is updated so the scroll extent reflects the new sheet size; otherwise
            // the offsets below would be clamped to the old extent.
            _pageScroll.UpdateLayout();
            // Example: going from 100 to 200 with offset 0 and anchor x 300, the point under the
            // anchor moves to 600, so the new offset is 600 − 300 = 300.
            double k = pct / old;
            _pageScroll.ScrollToHorizontalOffset((ox + a.X) * k - a.X);
            _pageScroll.ScrollToVerticalOffset((oy + a.Y) * k - a.Y);
        }

        void ZoomStep(int dir, Point? anchor)
        {
            // The ±0.5 tolerance treats a value like 99.7 as sitting on the 100 stop.
            double next = dir > 0 ? ZoomSteps.FirstOrDefault(z => z > _zoom + 0.5) : ZoomSteps.LastOrDefault(z => z < _zoom - 0.5);
            // FirstOrDefault and LastOrDefault give 0 past either end of the table, so a step
            // beyond 400 or below 25 falls back to that limit.
            if (next <= 0) next = dir > 0 ? MaxZoom : MinZoom;
            SetZoom(next, anchor);
        }

        internal void WheelForTest(int delta, bool ctrl, double x, double y) => Wheel(delta, ctrl, new Point(x, y));

        /// <summary>只有 Ctrl+滚轮缩放（以指针为锚）；普通滚轮不在这里处理。</summary>
        void Wheel(int delta, bool ctrl, Point at)
        {
            // A plain wheel or a zero delta is ignored.
            if (!ctrl || delta == 0) return;
            // One step per wheel event, whatever the size of the delta.
            ZoomStep(delta > 0 ? +1 : -1, at);
        }

        internal bool KeyForTest(bool ctrl, Key k) => HandleKey(ctrl, k);

        /// <summary>PgUp/PgDn 翻页；Ctrl+0 适合页面、Ctrl+1 实际大小、Ctrl+加减 缩放。其余键不吞。</summary>
        bool HandleKey(bool ctrl, Key k)
        {
            switch (k)
            {
                // Page keys are handled with or without Ctrl, and are reported as handled even at
                // the first or last page.
                case Key.PageDown: GoToPage(ShownIndex + 1); return true;
                case Key.PageUp: GoToPage(ShownIndex - 1); return true;
            }
            if (!ctrl) return false;
            switch (k)
            {
                // Both the main-row and numpad digits are accepted for each shortcut.
                case Key.D0: case Key.NumPad0: SetFit(); return true;
                case Key.D1: case Key.NumPad1: SetZoom(100, null); return true;
                case Key.OemPlus: case Key.Add: ZoomStep(+1, null); return true;
                case Key.OemMinus: case Key.Subtract: ZoomStep(-1, null); return true;
            }
            return false;
        }

        // ---------- 出图与标注 ----------

        void Render()
        {
            // Does nothing until a document with pages is loaded.
            if (_doc == null || Pages.Count == 0) return;
            int page = Pages[ShownIndex];
            var pt = _doc.GetPageSizePt(page);
            double dpi = RenderDpi(_zoom);
            _sheet.Visibility = Visibility.Visible;
            // The sheet size is in DIPs: points / 72 × 96 × zoom. For example, a 595 pt A4 width
            // at 150% gives about 1190 DIP.
            _sheet.Width = pt.Width / 72.0 * 96.0 * _zoom / 100.0;
            _sheet.Height = pt.Height / 72.0 * 96.0 * _zoom / 100.0;
            // A failed render is logged and leaves a blank sheet, but the overlay below is still
            // drawn.
            try { _pageImage.Source = RenderBitmap(page, (float)dpi); }
            catch (Exception ex) { FileLogger.Write("预览出图失败：" + ex.Message); _pageImage.Source = null; }
            LastRenderDpiForTest = dpi;
            RerenderCountForTest++;
            // The page size is passed in millimetres, matching the scan's units.
            DrawOverlay(page, pt.Width / 72.0 * 25.4, pt.Height / 72.0 * 25.4);
        }

        /// <summary>pdfium 出白底 BGRA 像素 → WPF 位图（96 DPI 记账，尺寸由纸面控件决定）。</summary>
        BitmapSource RenderBitmap(int page, float dpi)
        {
            // The buffer holds 4 bytes per pixel in BGRA order, so each row is w × 4 bytes.
            byte[] px = _doc.RenderPixels(page, dpi, out int w, out int h);
            // Tagged as 96 DPI so WPF does not rescale it; the displayed size comes from the
            // sheet.
            var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            // Freezing makes the bitmap immutable and usable from any thread.
            src.Freeze();
            return src;
        }

        /// <summary>超界标注：版心虚线框（距四边 5mm）+ 进带那几条边的红斜纹 + 类型标签，随缩放一起放大。</summary>
        void DrawOverlay(int page, double wMm, double hMm)
        {
            _overlay.Children.Clear();
            // Scan page numbers are 1-based while the page index is 0-based, hence the +1. Pages
            // without a scan entry get no overlay.
            var hit = _scan?.Pages?.FirstOrDefault(p => p.PageNumber == page + 1);
            if (hit == null) return;
            // At 100% one millimetre is about 3.78 DIP, so the overlay scales with the sheet.
            double k = 96.0 / 25.4 * _zoom / 100.0;   // mm → DIP
            double band = BandMm * k;
            var red = Color.FromRgb(0xF5, 0x6C, 0x6C);
            // A 6×6 absolute gradient repeated half red, half clear draws diagonal stripes.
            var stripes = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, 0), EndPoint = new Point(6, 6),
                SpreadMethod = GradientSpreadMethod.Repeat, Opacity = 0.55,
                GradientStops = { new GradientStop(red, 0), new GradientStop(red, 0.5), new GradientStop(Colors.Transparent, 0.5), new GradientStop(Colors.Transparent, 1) }
            };
            double W = wMm * k, H = hMm * k;
            void Strip(double x, double y, double w, double h)
            {
                var r = new Rectangle { Width = w, Height = h, Fill = stripes };
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y); _overlay.Children.Add(r);
            }
            // A stripe is drawn only on the edges the content actually reaches into.
            if (hit.IntoLeftMm > 0) Strip(0, 0, band, H);
            if (hit.IntoRightMm > 0) Strip(W - band, 0, band, H);
            if (hit.IntoTopMm > 0) Strip(0, 0, W, band);
            if (hit.IntoBottomMm > 0) Strip(0, H - band, W, band);
            // The frame is inset by the band on every side; Math.Max keeps its size non-negative
            // on pages narrower than two bands.
            var frame = new Rectangle { Width = Math.Max(0, W - 2 * band), Height = Math.Max(0, H - 2 * band), Stroke = new SolidColorBrush(red), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } };
            Canvas.SetLeft(frame, band); Canvas.SetTop(frame, band); _overlay.Children.Add(frame);
            var area = new TextBlock { Text = L("s.PvTextArea"), FontSize = 11, Foreground = new SolidColorBrush(red) };
            // The text-area label sits just above the bottom band, but never above the top band on
            // very short pages.
            Canvas.SetLeft(area, band + 4); Canvas.SetTop(area, Math.Max(band, H - band - 18)); _overlay.Children.Add(area);
            var label = new Border
            {
                Background = new SolidColorBrush(red), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Foreground = Brushes.White, FontSize = 12,
                    Text = L(hit.Kind == PageOverflowKind.BeyondPage ? "s.PvBeyondLabel" : "s.PvEdgeLabel")
                        + " · " + hit.WorstEdgeText + " " + hit.MaxMm.ToString("0.0") + "mm"
                }
            };
            // The overflow label sits inside the top-left corner of the frame.
            Canvas.SetLeft(label, band + 4); Canvas.SetTop(label, band + 4); _overlay.Children.Add(label);
        }

        // ---------- 加入打印队列 ----------

        /// <summary>勾选该行 + 一句日志 + 关窗。</summary>
        void AddToQueue()
        {
            // This only checks the row for printing; nothing is printed from here.
            if (_row == null) return;
            _row.Checked = true;
            FileLogger.Write(L("s.PvAddedLog") + _row.Name);
            Close();
        }
    }
}
