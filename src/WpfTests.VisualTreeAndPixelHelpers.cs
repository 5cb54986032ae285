/*
 * Test helpers that walk the WPF visual tree to find controls in the file-list DataGrid, render
 * elements to raw pixel buffers, and produce diagnostic snapshots. Each recursive finder expands
 * nodes with VisualTreeHelper and treats a node it cannot expand as having no children, so the
 * descent stops there. Row-level lookups first resolve the DataGridRow whose Item is the given
 * RowVm by reference, then search only inside that row. The pixel helpers share RenderPixels,
 * which yields a 96-DPI Pbgra32 buffer of 4 bytes per pixel. The header check compares such
 * buffers before and after disabling the grid, and the render methods build MainWindow instances
 * with rows while switching theme or language.
 */
using System.Drawing.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DataGrid = System.Windows.Controls.DataGrid;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGridCell = System.Windows.Controls.DataGridCell;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using System.Windows.Automation;
using WinForms = System.Windows.Forms;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// Collects root and every visual descendant whose runtime type equals t exactly, depth-first
    /// with a parent before its children. Subclasses of t do not match.
    /// </summary>
    private static List<DependencyObject> FindByType(DependencyObject root, Type t)
    {
        var result = new List<DependencyObject>();
        if (root.GetType() == t) result.Add(root);
        int n;
        try { n = VisualTreeHelper.GetChildrenCount(root); }
        catch { n = 0; }  // TextElement 等非 Visual 节点不能被 VisualTreeHelper 展开
        for (int i = 0; i < n; i++) result.AddRange(FindByType(VisualTreeHelper.GetChild(root, i), t));
        return result;
    }

    /// <summary>
    /// Same depth-first walk as FindByType, but matches any node assignable to t, so derived
    /// controls are included.
    /// </summary>
    private static List<DependencyObject> FindDerived(DependencyObject root, Type t)
    {
        var result = new List<DependencyObject>();
        if (t.IsInstanceOfType(root)) result.Add(root);
        int n;
        try { n = VisualTreeHelper.GetChildrenCount(root); }
        catch { n = 0; }
        for (int i = 0; i < n; i++)
            result.AddRange(FindDerived(VisualTreeHelper.GetChild(root, i), t));
        return result;
    }

    /// <summary>
    /// Wraps the FindByType count in an out parameter, so it counts exact type matches only.
    /// </summary>
    private static void CountTyped(DependencyObject root, Type t, out int count)
    {
        count = FindByType(root, t).Count;
    }

    /// <summary>按类型名统计 NumberBox 个数；非 Visual 节点 VisualTreeHelper 不能展开，按 0 个子节点处理。</summary>
    private static int CountNumberBox(DependencyObject root)
    {
        // Matches on the short type name, so any class named NumberBox counts, whatever its
        // namespace.
        int c = root.GetType().Name == "NumberBox" ? 1 : 0;
        int n;
        try { n = VisualTreeHelper.GetChildrenCount(root); }
        catch { n = 0; }
        for (int i = 0; i < n; i++) c += CountNumberBox(VisualTreeHelper.GetChild(root, i));
        return c;
    }

    /// <summary>
    /// Returns the generated row container whose Item is this exact RowVm instance, using reference
    /// equality rather than Equals. Returns null when no realized container in the tree holds the
    /// row.
    /// </summary>
    private static DataGridRow RowContainer(DependencyObject root, RowVm row)
    {
        foreach (DataGridRow rc in FindByType(root, typeof(DataGridRow))!.Cast<DataGridRow>())
            if (ReferenceEquals(rc.Item, row)) return rc;
        return null;
    }

    /// <summary>行操作列里的「编辑参数」按钮：按「Tag 为该行 + 有 Style + 无 ContentTemplate + 内容为 StackPanel」
    /// 这些结构特征识别，不能当成别的按钮（无名按钮/复选框）。</summary>
    private static Button FindEditButton(DependencyObject root, RowVm row)
    {
        var rc = RowContainer(root, row);
        if (rc == null) return null;
        // Buttons are examined in visual-tree order, and the first one that passes every filter is
        // returned.
        foreach (Button b in FindByType(rc, typeof(Button))!.Cast<Button>())
        {
            // Tag must reference this same row and a Style must be set; buttons lacking either are
            // skipped.
            if (!ReferenceEquals(b.Tag, row) || b.Style == null) continue;
            if (b.ContentTemplate != null) continue;  // 复选框用 DataTemplate，不是编辑按钮
            // Content must be a StackPanel. HasIconAndText checks what that panel contains.
            if (b.Content is not StackPanel sp) continue;
            return b;
        }
        return null;
    }

    private static bool HasIconAndText(Button b)
    {
        // True only when the StackPanel holds both a child whose type name is SymbolIcon and a
        // TextBlock whose text equals the localized s.EditParams string. Child order and extra
        // children do not matter.
        if (b.Content is not StackPanel sp) return false;
        bool hasIcon = false, hasText = false;
        foreach (UIElement child in sp.Children)
        {
            if (child.GetType().Name == "SymbolIcon") hasIcon = true;
            if (child is TextBlock tb && tb.Text == Res("s.EditParams")) hasText = true;
        }
        return hasIcon & hasText;
    }

    private static TextBox FindTextBoxInCell(DependencyObject root, RowVm row, DataGrid grid)
    {
        var rc = RowContainer(root, row);
        if (rc == null) return null;
        // Both indices start at -1, so a header that is not found matches no cell's DisplayIndex.
        int copiesIndex = -1, rangeIndex = -1;
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            // Headers are compared with the localized strings, so the match follows the current
            // language. If several columns match, the last one wins.
            if (object.Equals(grid.Columns[i].Header, Res("s.ColCopies"))) copiesIndex = i;
            if (object.Equals(grid.Columns[i].Header, Res("s.ColRange"))) rangeIndex = i;
        }
        var cells = FindByType(rc, typeof(DataGridCell)).Cast<DataGridCell>().ToList();
        // The copies cell is preferred, and the range cell is tried only when there is no copies
        // cell. The indices come from Columns order but are compared with DisplayIndex, so they
        // line up only while the columns keep their declared order.
        var cell = cells.FirstOrDefault(c => c.Column != null && c.Column.DisplayIndex == copiesIndex)
                   ?? cells.FirstOrDefault(c => c.Column != null && c.Column.DisplayIndex == rangeIndex);
        if (cell == null) return null;
        // Returns the first TextBox in the chosen cell, or null if the cell template has none.
        return FindByType(cell, typeof(TextBox)).Cast<TextBox>().FirstOrDefault();
    }

    /// <summary>
    /// Finds the placeholder by text alone: the first TextBlock in the row whose Text equals the
    /// localized s.ColRangeHint.
    /// </summary>
    private static TextBlock FindWatermark(DependencyObject root, RowVm row, DataGrid grid)
    {
        var rc = RowContainer(root, row);
        if (rc == null) return null;
        string hint = Res("s.ColRangeHint");
        return FindByType(rc, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => t.Text == hint);
    }

    /// <summary>
    /// Returns null for a null box or an out-of-range index. It unwraps ComboBoxItem content and
    /// otherwise converts the item itself, so both declared items and bound data yield display
    /// text.
    /// </summary>
    private static string ItemText(ComboBox box, int index)
    {
        if (box == null || index < 0 || index >= box.Items.Count) return null;
        object item = box.Items[index];
        if (item is ComboBoxItem cbi) return Convert.ToString(cbi.Content);
        return Convert.ToString(item);
    }

    private static byte[] RenderPixels(FrameworkElement el, out int pw, out int ph)
    {
        // Sizes round up and are clamped to at least 1, so a collapsed or unmeasured element still
        // gets a valid bitmap. For example, ActualWidth 120.3 gives 121 and 0 gives 1.
        pw = Math.Max(1, (int)Math.Ceiling(el.ActualWidth));
        ph = Math.Max(1, (int)Math.Ceiling(el.ActualHeight));
        // At 96 DPI one pixel equals one device-independent unit, so buffer coordinates match
        // layout coordinates.
        var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(el);
        // The stride is pw * 4 bytes. Pixel (x, y) starts at byte (y * pw + x) * 4, in B, G, R, A
        // order with colour premultiplied by alpha.
        var px = new byte[pw * ph * 4];
        rtb.CopyPixels(px, pw * 4, 0);
        return px;
    }

    /// <summary>
    /// idx is a pixel index, not a byte index, and bytes are read in B, G, R order. Alpha is
    /// ignored, and each channel must fall within tol of the target on its own. For example, target
    /// R=100 with tol 90 accepts R values 10 to 190.
    /// </summary>
    private static bool PixelMatches(byte[] px, int pw, int idx, Color target, double tol)
    {
        int i = idx * 4;
        double dr = Math.Abs(px[i + 2] - target.R);
        double dg = Math.Abs(px[i + 1] - target.G);
        double db = Math.Abs(px[i] - target.B);
        return dr <= tol && dg <= tol && db <= tol;
    }

    private static int CountHorizontalDarkLines(FrameworkElement el, Color target)
    {
        // Counts rows from y = 1 down that are mostly target-coloured across the middle of the
        // width; row 0 is never tested. For example, pw = 200 scans x = 30..169 (140 pixels) and
        // needs more than 120 hits. A line several pixels thick counts once per row.
        var px = RenderPixels(el, out int pw, out int ph);
        int lines = 0;
        for (int y = 1; y < ph; y++)
        {
            int hits = 0;
            for (int x = (int)(pw * 0.15); x < (int)(pw * 0.85); x++)
                if (PixelMatches(px, pw, y * pw + x, target, 90)) hits++;
            if (hits > pw * 0.6) lines++;
        }
        return lines;
    }

    private static Color GridLineBrushColor()
    {
        // Returns Transparent when GridLineBrush is missing or is not a SolidColorBrush, so
        // callers get a colour rather than null.
        var brush = Application.Current.TryFindResource("GridLineBrush") as SolidColorBrush;
        if (brush == null) return Colors.Transparent;
        return brush.Color;
    }

    private static Color DarkGridLineBrushColor()
    {
        // The finally block switches back to Light even if the lookup throws. The theme in effect
        // before the call is not kept, so the app always ends in Light.
        App.ApplyTheme(AppTheme.Dark);
        try { return GridLineBrushColor(); }
        finally { App.ApplyTheme(AppTheme.Light); }
    }

    /// <summary>
    /// Exposes the text last stored by HeaderDiffBeforeAfter, including its short error messages.
    /// </summary>
    internal static string HeaderDiagLog() => _headerDiag;

    /// <summary>
    /// Counts, across the whole subtree, visible elements with nonzero width whose Name starts with
    /// PART_ and contains HeaderGripper, using ordinal comparisons.
    /// </summary>
    private static int VisibleGripperCount(DependencyObject root)
    {
        int count = 0;
        if (root is FrameworkElement fe && fe.Name.StartsWith("PART_", StringComparison.Ordinal) &&
            fe.Name.IndexOf("HeaderGripper", StringComparison.Ordinal) >= 0 && fe.ActualWidth > 0 &&
            fe.Visibility == Visibility.Visible)
        {
            count++;
        }
        int n;
        try { n = VisualTreeHelper.GetChildrenCount(root); }
        catch { n = 0; }
        for (int i = 0; i < n; i++) count += VisibleGripperCount(VisualTreeHelper.GetChild(root, i));
        return count;
    }

    /// <summary>
    /// Returns the number of changed pixels at x &gt;= 56 between the enabled and disabled header
    /// renders, or -1 when no column header or header parent is found.
    /// </summary>
    private static int HeaderDiffBeforeAfter(MainWindow main, DataGrid grid, FrameworkElement content)
    {
        // Layout is brought up to date before searching and rendering, so the header containers
        // exist with their actual sizes.
        content.UpdateLayout();
        var headerContainer = FindByType(content, typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            !.Cast<FrameworkElement>().FirstOrDefault();
        if (headerContainer == null) { _headerDiag = "找不到列头容器"; return -1; }
        // The first header's visual parent is used as the whole header strip, so every column
        // header is captured in one render.
        var parent = VisualTreeHelper.GetParent(headerContainer) as FrameworkElement;
        if (parent == null) { _headerDiag = "列头无父容器"; return -1; }

        var before = RenderPixels(parent, out int pw, out int ph);
        string beforePng = Snap(parent, "修整5-列头-打印前.png");
        // Each toggle of IsEnabled is followed by UpdateLayout so the next render shows the new
        // state. The grid is re-enabled before the comparison.
        grid.IsEnabled = false;
        content.UpdateLayout();
        var after = RenderPixels(parent, out int pw2, out int ph2);
        string afterPng = Snap(parent, "修整5-列头-打印中.png");
        grid.IsEnabled = true;
        content.UpdateLayout();

        int diff = 0, titleDiff = 0;
        // Buffers of different sizes are not compared, which leaves both counts at 0.
        if (pw == pw2 && ph == ph2)
        {
            for (int row = 0; row < ph; row++)
                for (int col = 0; col < pw; col++)
                {
                    int i = (row * pw + col) * 4;
                    // All four bytes are compared, and any change counts the pixel once.
                    if (before[i] != after[i] || before[i + 1] != after[i + 1] || before[i + 2] != after[i + 2] || before[i + 3] != after[i + 3])
                    {
                        diff++;
                        // 整列头含 56px 全选框列（checkcolumn 设计如此，禁用后永久变暗）与边框：两者固定排除，只看标题列。
                        if (col >= 56) titleDiff++;
                    }
                }
        }
        var diag = new System.Text.StringBuilder();
        diag.AppendLine("列头区（" + parent.GetType().Name + "）尺寸 " + pw + "x" + ph + " → " + pw2 + "x" + ph2);
        diag.AppendLine("列宽把手（PART_*HeaderGripper，可见且宽度>0）：" + VisibleGripperCount(parent) + " 个（修整5 要求 0）");
        diag.AppendLine("禁用前后不同像素：整列头 " + diff + " 个；标题列（跳过最左侧全选框列）" + titleDiff + " 个（0 = 标题列视觉完全一致）");
        diag.AppendLine("说明：整列头残余差异来自 F13 表头全选框——点开始打印会把列表 IsEnabled=false，复选框按库的规则变暗，这是「打印中锁列表」的正常反馈，不是黑条；黑条＝列头模板里的列宽把手，已随自写列头模板去掉。");
        diag.AppendLine("图：" + beforePng + " / " + afterPng);
        // Tree dumps of both states are added only when some pixel differed, and the grid is
        // restored to enabled afterwards.
        if (diff != 0)
        {
            diag.AppendLine("--- 启用态列头可视树 ---");
            DumpTree(parent, diag, "");
            grid.IsEnabled = false;
            content.UpdateLayout();
            diag.AppendLine("--- 禁用态列头可视树 ---");
            DumpTree(parent, diag, "");
            grid.IsEnabled = true;
            content.UpdateLayout();
        }
        _headerDiag = diag.ToString();
        WriteDiag("修整5列头黑条定位.txt", diag.ToString());
        // The full-strip diff appears only in the diagnostic text; the caller receives the
        // title-area count.
        return titleDiff;
    }

    /// <summary>把 el 渲染图另存为 PNG（相对路径，落在 BaseDirectory）；失败返回说明。</summary>
    private static string Snap(FrameworkElement el, string pngName)
    {
        // Any failure in rendering, encoding or writing is caught, and a placeholder string is
        // returned instead of the file name.
        try
        {
            var px = RenderPixels(el, out int pw, out int ph);
            // Wraps the RenderPixels buffer as a 96-DPI bitmap with the same stride of pw * 4.
            var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Bgra32, null, px, pw * 4);
            string path = Path.Combine(AppContext.BaseDirectory, pngName);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            // FileMode.Create overwrites an existing file with the same name in BaseDirectory.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
            return pngName;
        }
        catch { return "(截图失败)"; }
    }

    /// <summary>
    /// Writes one line per node, indented two spaces per depth level. Controls add visibility,
    /// solid background and foreground, and every FrameworkElement adds actual size and Name.
    /// </summary>
    private static void DumpTree(DependencyObject node, System.Text.StringBuilder sb, string indent)
    {
        string info = "";
        if (node is FrameworkElement fe)
        {
            if (node is System.Windows.Controls.Control c)
            {
                var cc = c.Background as SolidColorBrush;
                        info = " vis=" + c.Visibility + (cc != null ? " bg=" + cc.Color : "") + " fg=" + c.Foreground;
            }
            info += " size=" + fe.ActualWidth.ToString("0.#") + "x" + fe.ActualHeight.ToString("0.#") + " name=" + fe.Name;
        }
        sb.AppendLine(indent + node.GetType().Name + info);
        int n;
        try { n = VisualTreeHelper.GetChildrenCount(node); }
        catch { n = 0; }
        for (int i = 0; i < n; i++) DumpTree(VisualTreeHelper.GetChild(node, i), sb, indent + "  ");
    }

    /// <summary>表格区快照：三行文件（其一带 Letter / 灰度 / 每张 2 页的覆盖参数、份数与页码），另一行取消勾选。</summary>
    private static int FileListRowParamsRender(string png, string log, AppLanguage lang = AppLanguage.ZhCN)
    {
        try
        {
            // The language is applied before MainWindow is constructed, so the window is built
            // under lang.
            App.ApplyLanguage(lang);
            var main = new MainWindow();
            // Each call gets its own GUID-named temp folder, so repeated runs do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Png-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var row = NewRow(main, dir, "合同.pdf");
            row.Override = new PerFileOverride
            {
                Paper = PaperKind.Letter, PaperDisplayName = "Letter",
                Color = ColorMode.Monochrome,     // 灰度
                PagesPerSheet = 2                 // 每张 2 页
            };
            row.NotifyOverrideChanged();
            row.Copies = "2";
            row.RangeText = "1-3,5";
            NewRow(main, dir, "发票.pdf");
            // The third row is unchecked, so the snapshot shows both checked and unchecked rows.
            NewRow(main, dir, "说明书.pdf").Checked = false;
            int f = RenderWindow(log, png, main, WpfTests.DesignW, WpfTests.DesignH,
                new[] { "Grid", "BtnPrintSetup", "BtnStart" }, 150, null);
            // The language is reset only on success; an exception goes straight to FailWith and
            // leaves lang applied.
            App.ApplyLanguage(AppLanguage.ZhCN);     // 还原默认语言
            return f;
        }
        catch (Exception e) { return FailWith(log, e); }
    }

    /// <summary>快照：逐文件参数弹窗（浅色 / 深色 / 英文）与页码范围水印（中文 / 英文）。</summary>
    internal static int RowParamsAndRangeWatermarkRender(string log)
    {
        // Each render result is OR-ed into fail, so every snapshot still runs and any nonzero
        // result makes the total nonzero.
        int fail = 0;
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            App.ApplyTheme(AppTheme.Light);
            var main = new MainWindow();

            // 1) 逐文件参数弹窗：浅色、深色、英文各一张预览。
            var row1 = NewRow(main, dir, "逐文件参数弹窗.pdf");
            row1.Override = new PerFileOverride
            {
                Paper = PaperKind.Letter, PaperDisplayName = "Letter",
                Duplex = DuplexMode.Duplex, Scale = ScaleMode.Custom, ScalePercent = 120
            };
            row1.NotifyOverrideChanged();
            fail |= RenderElement(log, "逐文件参数弹窗预览-浅色.png", new RowParamsPanel(main, row1), 780, 450,
                new[] { "RdDuplexBox", "RdColorBox", "RdPaperBox", "RdScaleBox", "RdScalePctBox", "RdPagesBox", "RdBookletBox",
                        "RdParityBox", "RdSourceBox", "BtnRowReset", "BtnCancel", "BtnSave" });
            // A new RowParamsPanel is created after each theme or language switch, while the same
            // row1 keeps its override for all three renders.
            App.ApplyTheme(AppTheme.Dark);
            fail |= RenderElement(log, "逐文件参数弹窗预览-深色.png", new RowParamsPanel(main, row1), 780, 450,
                new[] { "RdPaperBox", "RdSourceBox", "BtnCancel", "BtnSave" });
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.EnUS);
            fail |= RenderElement(log, "逐文件参数弹窗预览-英文.png", new RowParamsPanel(main, row1), 780, 450,
                new[] { "RdDuplexBox", "RdScaleBox", "RdSourceBox", "BtnRowReset", "BtnCancel", "BtnSave" });
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 2) 页码范围水印：空页码行与有页码行并排，中文、英文各一张。
            var mixed = new MainWindow();
            // This row gets no range text, so its cell can show the watermark beside the filled
            // row.
            NewRow(mixed, dir, "空页码.pdf");     // 空页码
            var ranged = NewRow(mixed, dir, "有页码.pdf");
            ranged.RangeText = "1-3,5";
            ranged.Copies = "12";
            fail |= RenderWindow("页码水印中文自检.txt", "页码范围水印预览.png", mixed, DesignW, 820, new[] { "Grid" }, 150, null);
            App.ApplyLanguage(AppLanguage.EnUS);
            var mixedEn = new MainWindow();
            NewRow(mixedEn, dir, "空页码.pdf");
            NewRow(mixedEn, dir, "有页码.pdf").RangeText = "1-3,5";
            fail |= RenderWindow("页码水印英文自检.txt", "页码范围水印预览-英文.png", mixedEn, DesignW, 820, new[] { "Grid" }, 150, null);
            App.ApplyLanguage(AppLanguage.ZhCN);

            return fail;
        }
        catch (Exception e) { return FailWith(log, e); }
    }
}
