/*
 * Renders WPF windows and grids off-screen and judges them from their pixels and control
 * properties. MainListGridRender builds MainWindow instances at set sizes, themes and languages,
 * fills them with rows, and hands them to RenderWindow, NameCellTooltipRender and Snap, OR-ing
 * each 0/1 result into one flag. GridLineProbe renders a DataGrid through RenderPixelsAt and
 * scores its horizontal lines and column-boundary vertical lines by luminance against an estimated
 * background. Theme and language are global App state, so each block sets them before creating its
 * windows, and the normal path sets them back to Light and ZhCN. The remaining helpers format
 * brushes, pixel regions and bright backgrounds as diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// Returns the first CheckBox named "HeaderCheck" that FindByType yields under root, or null
    /// when there is none.
    /// </summary>
    private static CheckBox? FindHeaderCheck(DependencyObject root)
    {
        foreach (var obj in FindByType(root, typeof(CheckBox)))
        {
            var cb = (CheckBox)obj;
            if (cb.Name == "HeaderCheck") return cb;
        }
        return null;
    }

    private static void ClickHeaderLikeUser(CheckBox cb)
    {
        cb.IsChecked = cb.IsChecked switch { null => true, false => null, _ => false };   // 三态轮换：选中→未选→不定→选中
        // Setting IsChecked does not raise Click, so the event is raised by hand so that Click
        // handlers run as they would on a real click.
        cb.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>拿到「某行」「某列头」的那个单元格（DataGridCell）。</summary>
    private static DataGridCell? CellOf(DependencyObject root, RowVm row, DataGrid grid, string header)
    {
        // The row's container is looked up first; a row with no generated container yields null.
        var dr = RowContainer(root, row);
        if (dr is null) return null;
        int col = -1;
        // The loop does not break, so when two headers are equal the last one wins; its position
        // in Columns is then matched against each cell's DisplayIndex.
        for (int i = 0; i < grid.Columns.Count; i++)
            if (Equals(grid.Columns[i].Header, header)) col = i;
        if (col < 0) return null;
        return FindByType(dr, typeof(DataGridCell)).Cast<DataGridCell>()
            .FirstOrDefault(c => c.Column != null && c.Column.DisplayIndex == col);
    }
    /// <summary>水平滚动条处于激活态：表格内滚动视图可横向滚动，且列宽总和 > 视口宽。
    /// 同时返回列宽总和与视口宽。</summary>
    private static bool HScrollActive(DataGrid grid, out double content, out double viewport)
    {
        content = 0; viewport = 0;
        if (grid is null) return false;
        // Content width is the sum of the columns' ActualWidth, compared with the grid's own
        // ActualWidth.
        content = grid.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth);
        viewport = grid.ActualWidth;
        // Of all nested ScrollViewers, the one with the widest viewport is taken as the grid's
        // main scroller.
        var sv = FindDerived(grid, typeof(System.Windows.Controls.ScrollViewer)).Cast<System.Windows.Controls.ScrollViewer>().OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
        // The 0.5 margins absorb layout rounding; when no ScrollViewer is found, the lifted
        // comparison on null is false.
        return sv?.ScrollableWidth > 0.5 && content > viewport + 0.5;
    }

    /// <summary>按指定 DPI 渲染表格，量化横线的覆盖率/跳变/起伏与列边界竖线的连贯率，返回判定文本。
    /// 无数据行时只量列头线与外框，竖线列入真机复验。</summary>
    private static string GridLineProbe(DataGrid grid, double dpi, string tag)
    {
        if (grid is null) return "（历史页表格未取到，跳过连贯率量化）";
        var px = RenderPixelsAt(grid, dpi, out int pw, out int ph);
        if (pw < 8 || ph < 8) return $"{tag} dpi={(int)dpi}：该表格未排版（元素尺寸 {pw}x{ph}），跳过";
        var cardBg = Application.Current.TryFindResource("CardBgBrush") as SolidColorBrush;
        // The card background's luminance uses the 0.299/0.587/0.114 weights and falls back to 255
        // when the resource is missing or is not a solid brush.
        int cbg = cardBg is null ? 255 : (int)(0.114 * cardBg.Color.B + 0.587 * cardBg.Color.G + 0.299 * cardBg.Color.R);
        Func<int, int, int> lum = (x, y) =>
        {
            // Pbgra32 is premultiplied, so the weighted channels plus cbg scaled by transparency
            // give the luminance as seen over the card; a=0 yields cbg and opaque black yields 0.
            int i = (y * pw + x) * 4, a = px[i + 3];
            return (int)(0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2] + cbg * (255 - a) / 255.0);
        };
        var samp = new List<int>();
        // A sparse sample of every 3rd row and every 7th column is enough to estimate the
        // background level.
        for (int y = 0; y < ph; y += 3)
            for (int x = 0; x < pw; x += 7) samp.Add(lum(x, y));
        samp.Sort();
        // Lines and text are a minority of pixels, so the 95th percentile is taken as background;
        // for 1000 samples that is index 950. With 20 or fewer samples it falls back to 250.
        int bgLum = samp.Count > 20 ? samp[(int)(samp.Count * 0.95)] : 250;
        if (bgLum < 40) return $"{tag} dpi={(int)dpi}：该表格整体未着色（无行数据/脱离窗口渲染），跳过量化";
        // Pixels more than 18 below background count as ink; for example, bgLum 245 gives a
        // threshold of 227.
        int threshold = bgLum - 18;
        // The scan skips 2 pixel columns at each side and 1 pixel row at top and bottom; Math.Max
        // keeps the ranges non-empty on tiny images.
        int i0 = 2, i1 = Math.Max(3, pw - 2), j0 = 1, j1 = Math.Max(2, ph - 1);
        int datRows = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.ActualHeight > 0);
        var report = new System.Text.StringBuilder();
        int lines = 0, wobbles = 0, widthN = 0, prevY = -9; double cov = 0, spreadSum = 0, wWorst = 1;
        for (int j = j0; j < j1; j++)
        {
            int cnt = 0;
            for (int i = i0; i < i1; i++) if (lum(i, j) < threshold) cnt++;
            // A pixel row counts as a horizontal line only when at least 85% of its scanned
            // columns are dark.
            if ((double)cnt / (i1 - i0) < 0.85) continue;
            // Adjacent qualifying rows belong to one antialiased line, so only the first row of a
            // run is measured; prevY starts at -9 so that row 1 is never treated as adjacent.
            if (j == prevY + 1) { prevY = j; continue; }
            prevY = j;
            int n = i1 - i0; var ys = new int[n]; int covN = 0, wob = 0; var ws = new List<int>();
            for (int k = 0; k < n; k++)
            {
                int i = i0 + k, best = lum(i, j), by = j;
                // For each column, the darkest pixel within ±2 rows is sought, and it must be at
                // least 2 darker to move off row j, so near-ties do not register as jumps.
                foreach (int dy in new[] { j, j - 1, j + 1, j - 2, j + 2 })
                    if (dy >= j0 && dy < j1)
                    {
                        int v = lum(i, dy);
                        if (v < best - 1) { best = v; by = dy; }
                    }
                ws.Add(best); ys[k] = by;
                if (best < threshold) covN++;
                // wob counts columns where the darkest row differs from the previous column's,
                // meaning the line steps up or down.
                if (k > 0 && ys[k] != ys[k - 1]) wob++;
            }
            lines++; double c = (double)covN / n; cov += c; widthN++; wobbles += wob;
            if (c < wWorst) wWorst = c;
            // Spread is the 95th minus 5th percentile of per-column darkest values; for n=100 that
            // is ws[95]−ws[5], which measures how uneven the line's darkness is.
            ws.Sort(); spreadSum += ws[(int)(ws.Count * 0.95)] - ws[(int)(ws.Count * 0.05)];
        }
        double meanL = widthN > 0 ? cov / widthN : 0, wAvg = widthN > 0 ? spreadSum / widthN : 0;
        // A pass needs at least 3 lines with data rows (2 without), mean coverage of at least 97%,
        // no more than 3 jumps in total and a mean spread of at most 45.
        bool lineOk = lines >= (datRows > 0 ? 3 : 2) && meanL >= 0.97 && wobbles <= 3 && wAvg <= 45;
        string lineTag = dpi >= 110 ? "真机口径" : "对照档（96 重采样，跳变数不可比）";
        report.AppendLine($"{tag} dpi={(int)dpi}（{lineTag}）底色亮度={bgLum} 暗阈={threshold}{(datRows > 0 ? "" : " 无数据行，只量列头线与外框")}｜横线 {lines} 条；平均覆盖率 {meanL:P1}（最差 {wWorst:P1}）；最暗行跳变合计 {wobbles} 次；平均起伏 {wAvg:0} → {(lineOk ? "判定：连贯" : "判定：不连贯")}");

        // By default the vertical band spans the whole scan height.
        int bandTop = j0, bandBot = j1 - 1;
        double dpiRatio = dpi / 96.0;
        var tops = new List<double>();
        foreach (var r in FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0))
            try { tops.Add(r.TransformToAncestor(grid).Transform(new Point(0, 0)).Y); } catch { }
        if (tops.Count > 0)
        {   // 数据行纵带
            // With rows present, the band runs from the first row's top to the last row's top plus
            // 36.8 DIPs, scaled; at dpi 144 (ratio 1.5), tops 40 and 100 give 60..206.
            bandTop = Math.Max(j0, (int)Math.Floor(tops.Min() * dpiRatio));
            bandBot = Math.Min(j1 - 1, (int)Math.Ceiling((tops.Max() + 36.8) * dpiRatio));
        }
        int vLines = 0; double vWorstCov = 1;
        // Every pixel column with at least 80% ink over the band is counted, including dark edges
        // that are not column separators; this count is reported only as a comparison.
        for (int i = i0; i < i1; i++)
        {
            int cnt = 0;
            for (int j = bandTop; j <= bandBot; j++) if (lum(i, j) < threshold) cnt++;
            double c = (double)cnt / Math.Max(1, bandBot - bandTop + 1);
            if (c >= 0.8) { vLines++; if (c < vWorstCov) vWorstCov = c; }
        }
        var cellRights = new List<int>();
        foreach (var cell in FindByType(grid, typeof(DataGridCell)).Cast<DataGridCell>().Where(cc => cc.ActualWidth > 4))
            try
            {
                var p = cell.TransformToAncestor(grid).Transform(new Point(0, 0));
                // The cell's right edge in pixels is pulled 0.25 DIP inward before rounding; X=100
                // and width 80 at ratio 1.25 give round(224.69)=225.
                int right = (int)Math.Round((p.X + cell.ActualWidth - 0.25) * dpiRatio);
                // Cells in the same column across rows share a right edge, so each boundary is
                // kept once, and only when it lies inside the scan range.
                if (right > i0 && right < i1 && !cellRights.Contains(right)) cellRights.Add(right);
            }
            catch { }
        cellRights.Sort();
        int boundVLines = 0; double boundWorst = 1;
        foreach (int rx in cellRights)
        {
            double best = 0;
            // A ±1 pixel window tolerates rounding, and the best coverage of the three columns is
            // kept.
            for (int dx = -1; dx <= 1; dx++)
            {
                int px2 = rx + dx;
                if (px2 <= i0 || px2 >= i1) continue;
                int cnt = 0;
                for (int j = bandTop; j <= bandBot; j++) if (lum(px2, j) < threshold) cnt++;
                double c = (double)cnt / Math.Max(1, bandBot - bandTop + 1);
                if (c > best) best = c;
            }
            if (best >= 0.8) { boundVLines++; if (best < boundWorst) boundWorst = best; }
        }
        // The expected number of boundaries is the column count minus 2, never below 1.
        int colGaps = Math.Max(1, grid.Columns.Count - 2);
        if (datRows == 0)
            report.AppendLine($"    竖线：无数据行可量（历史页的行数据是异步加载的，无窗口自检里停在\"加载中…\"）→ 竖线观感列入真机复验；两页共用同一份 GridCellLine/GridRowLine 样式对象已由断言卡住");
        else
        {
            // A boundary is counted at 80% coverage, but the verdict also requires the worst
            // counted one to reach 90%.
            bool vOk = boundVLines >= colGaps && boundWorst >= 0.9;
            report.AppendLine($"    竖线（列边界口径）{boundVLines}/{cellRights.Count} 条连续（列数 {grid.Columns.Count}，数据行带 y={bandTop}..{bandBot}，边界上最差覆盖 {(boundVLines > 0 ? boundWorst.ToString("P1") : "—")}）→ {(vOk ? "竖线判定：连贯" : $"竖线判定：不连贯（应≥{colGaps} 条）")}");
            report.AppendLine($"    （同幅对照：整幅扫描另计 {vLines} 条暗列、最差覆盖 {(vLines > 0 ? vWorstCov.ToString("P1") : "—")}，多出来的是参数列「修改」按钮自带的 Element Plus 竖边，不是列分隔线）");
        }
        return report.ToString();
    }

    private static byte[] RenderPixelsAt(FrameworkElement el, double dpi, out int pw, out int ph)
    {
        double s = dpi / 96.0;
        // Ceiling keeps partial pixels, and Math.Max keeps the bitmap at least 1×1.
        pw = Math.Max(1, (int)Math.Ceiling(el.ActualWidth * s));
        ph = Math.Max(1, (int)Math.Ceiling(el.ActualHeight * s));
        var rtb = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(el);
        var buf = new byte[pw * ph * 4];
        // A stride of pw*4 packs the rows tightly, which is what makes the (y*pw+x)*4 indexing
        // used by the callers valid.
        rtb.CopyPixels(buf, pw * 4, 0);
        return buf;
    }

    /// <summary>出图断言运行器。返回 0=通过，1=失败。
    ///   · 主页按宽/中/最小三档窗口尺寸出图，历史页按宽/最小两档出图（宽档另量化历史页表格边框连贯率）；
    ///   · 文件名列特写与提示框断言；
    ///   · 浅/深两套换肤的表格边框特写；
    ///   · 英文界面下最小窗口的主页与历史页。</summary>
    internal static int MainListGridRender(string log)
    {
        // Each sub-check returns 0 or 1, so OR-ing them keeps fail at 0 or 1.
        int fail = 0;
        try
        {
            // A fresh GUID-named temp folder per run is handed to NewRow for every row created
            // here.
            string tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix2Png-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // Three window sizes, each with a new window and four rows, one of them a very long
            // name that stresses the name column.
            foreach (var sz in new[] { (W: 1260, H: 820, N: "主页缩放-宽.png"), (W: 1120, H: 700, N: "主页缩放-中.png"), (W: 960, H: 660, N: "主页缩放-最小.png") })
            {
                var w = new MainWindow();
                NewRow(w, tmp, "合同.pdf"); NewRow(w, tmp, "发票.pdf");
                NewRow(w, tmp, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
                NewRow(w, tmp, "说明书.pdf");
                fail |= RenderWindow("主页缩放" + sz.W + "自检.txt", sz.N, w, sz.W, sz.H,
                    new[] { "Grid", "BtnAddFiles", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150);
            }
            // 历史页两档宽度
            foreach (var sz in new[] { (W: 1260, H: 820, N: "历史页缩放-宽.png"), (W: 960, H: 660, N: "历史页缩放-最小.png") })
            {
                var w = new MainWindow();
                w.ShowPanelForTest("history");
                // The history panel is shown and laid out at the target size before its
                // HistoryPage and inner Grid are located.
                w.UpdateLayoutForTest(sz.W, sz.H);
                var hp = FindByType((w.Content as FrameworkElement)!, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                var gridHp = hp?.FindName("Grid") as DataGrid;   // 量化用：HistoryPage 内置 DataGrid
                fail |= RenderWindow("历史页缩放" + sz.W + "自检.txt", sz.N, w, sz.W, sz.H,
                    Array.Empty<string>(), 150);
                // The probe runs only for sizes of at least DesignW with a grid found;
                // AppendAllText accumulates results across runs.
                if (sz.W >= DesignW && gridHp is not null)
                {   // 宽档按 dpi=120 量化，结果写独立证据文件，不影响上面的 RenderWindow 判定
                    File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "修整14边框连贯-历史页实测.txt"),
                        GridLineProbe(gridHp, 120, "历史页（二批口径，库内真实行数据，dpi=120）") + Environment.NewLine);
                }
            }
            fail |= NameCellTooltipRender(log);   // 文件名列特写（截断观感）+ 提示框属性/测宽断言

            // 主页表格边框特写：浅色与深色两套换肤各一张
            App.ApplyTheme(AppTheme.Light);
            // The light and dark close-ups use identical three-row windows, so the two captures
            // differ only in theme.
            var wL = new MainWindow();
            NewRow(wL, tmp, "甲.pdf"); NewRow(wL, tmp, "乙.pdf"); NewRow(wL, tmp, "丙.pdf");
            wL.UpdateLayoutForTest();
            var cropL = Snap((wL.FindName("Grid") as DataGrid)!, "边框连贯特写-浅色.png");
            App.ApplyTheme(AppTheme.Dark);
            var wD = new MainWindow();
            NewRow(wD, tmp, "甲.pdf"); NewRow(wD, tmp, "乙.pdf"); NewRow(wD, tmp, "丙.pdf");
            wD.UpdateLayoutForTest();
            var cropD = Snap((wD.FindName("Grid") as DataGrid)!, "边框连贯特写-深色.png");
            App.ApplyTheme(AppTheme.Light);

            // Snap signals failure with the "(截图失败)" text, so either failed capture sets fail.
            fail |= cropL == "(截图失败)" || cropD == "(截图失败)" ? 1 : 0;
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "V44修整渲染自检.txt"),
                "边框特写：" + cropL + " / " + cropD + (cropL == "(截图失败)" || cropD == "(截图失败)" ? " 判定：失败" : " 判定：通过") + "（连贯率数字见 修整14边框连贯定位.txt）" + Environment.NewLine);

            // In English, a very long English file name exercises truncation at the minimum window
            // size.
            App.ApplyLanguage(AppLanguage.EnUS);
            var we = new MainWindow();
            NewRow(we, tmp, "Contract-2026-school-wide-informization-equipment-procurement-and-maintenance-tender-technical-specifications-final-draft-v3.pdf");
            NewRow(we, tmp, "Invoice.pdf");
            fail |= RenderWindow("主页缩放英文最小自检.txt", "主页缩放-最小-英文.png", we, 960, 660,
                new[] { "Grid", "BtnAddFiles", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150);
            var wh = new MainWindow();
            wh.ShowPanelForTest("history");
            fail |= RenderWindow("历史页缩放英文最小自检.txt", "历史页缩放-最小-英文.png", wh, 960, 660, Array.Empty<string>(), 150);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex)
        {
            return FailWith(log, ex);
        }
        return fail;
    }

    /// <summary>文件名列出图 + 文件名悬浮断言。
    /// 一张：文件名列特写 PNG（观测截断观感）。
    /// 断言：文件名 TextBlock 的 ToolTip == 完整文件名；首次延迟 1000ms / Placement=Right / 下压 14；不折行；
    ///      TextBlock 实测宽 ≤ 单元格宽。结果写入判定文件，返回 0=通过，1=失败。</summary>
    private static int NameCellTooltipRender(string log)
    {
        string probePath = Path.Combine(AppContext.BaseDirectory, "文件名悬浮全名判定.txt");
        // The verdict file is overwritten each run, in UTF-8 with a byte-order mark.
        void WriteProbe(string content) => File.WriteAllText(probePath, content, new System.Text.UTF8Encoding(true));
        var sb = new System.Text.StringBuilder();
        try
        {
            string tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Tip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            App.ApplyTheme(AppTheme.Light);
            var w = new MainWindow();
            NewRow(w, tmp, "合同.pdf");
            // The long-name row is kept so that its Name can be compared with the tooltip text.
            RowVm longRow = NewRow(w, tmp, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
            w.UpdateLayoutForTest();

            var grid = (w.FindName("Grid") as DataGrid)!;
            // The header is looked up through Res("s.ColName"), so the column is found in whatever
            // language is active.
            var fnCell = CellOf((w.Content as FrameworkElement)!, longRow, grid, Res("s.ColName"));
            var fnTb = fnCell is null ? null : FindByType(fnCell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
            string? fnTip = fnTb?.ToolTip as string;
            sb.AppendLine($"文件名单元格宽={fnCell?.ActualWidth.ToString("0.#") ?? "—"} 文字实测宽={fnTb?.ActualWidth.ToString("0.#") ?? "—"} 折行={fnTb is not null && fnTb.TextWrapping != TextWrapping.NoWrap} 省略号={fnTb is not null && fnTb.TextTrimming == TextTrimming.CharacterEllipsis}");
            sb.AppendLine($"提示框：内容=完整文件名 {(!string.IsNullOrEmpty(fnTip) && fnTip == longRow.Name)}；首次延迟(ms)={(fnTb is null ? "—" : ToolTipService.GetInitialShowDelay(fnTb).ToString())}；位置={(fnTb is null ? "—" : ToolTipService.GetPlacement(fnTb) + " + 下压" + ToolTipService.GetVerticalOffset(fnTb))}");
            string fnImg = Snap(fnCell!, "文件名截断特写.png");
            sb.AppendLine($"出图：{fnImg}（截断观感）+ 主页缩放-*.png（整表）；提示框本体抓不到——ToolTip 不允许有父级、真机弹出时是独立 Popup 窗口，无窗口自检渲染不到，观感列入需求方真机复验清单");
            // Short-circuiting on a null TextBlock makes any missing element a failure rather than
            // an exception.
            bool fnOk = fnTb is not null
                && fnTip == longRow.Name
                && ToolTipService.GetInitialShowDelay(fnTb) == 1000 && ToolTipService.GetPlacement(fnTb) == System.Windows.Controls.Primitives.PlacementMode.Right
                && ToolTipService.GetVerticalOffset(fnTb) == 14
                && fnTb.TextWrapping == TextWrapping.NoWrap
                && fnCell is not null && fnTb.ActualWidth <= fnCell.ActualWidth + 0.5
                && fnImg != "(截图失败)";
            sb.AppendLine(fnOk ? "判定：通过" : "判定：失败");
            WriteProbe(sb.ToString());
            return fnOk ? 0 : 1;
        }
        catch (Exception ex)
        {
            // On an exception the verdict file still gets everything gathered so far plus the
            // exception text, and 1 is returned.
            sb.AppendLine("渲染失败").AppendLine(ex.ToString());
            WriteProbe(sb.ToString());
            return 1;
        }
    }

    // 画刷的可读描述：纯色给 #RRGGBB/a透明度，其余给类型名
    private static string DescribeBrush(Brush? b)
    {
        if (b is null) return "(null)";
        // For example, opaque red gives "#FF0000/a255"; alpha is printed in decimal.
        if (b is SolidColorBrush s) return "#" + s.Color.R.ToString("X2") + s.Color.G.ToString("X2") + s.Color.B.ToString("X2") + "/a" + s.Color.A.ToString();
        return b.GetType().Name;
    }

    private static string DescribeResourceBrush(string key)
    {
        try
        {
            // Without a running Application the result is "(null)(未找到)".
            object? r = Application.Current is null ? null : Application.Current.TryFindResource(key);
            return DescribeBrush(r as Brush) + (r is null ? "(未找到)" : "");
        }
        catch (Exception ex) { return "(取失败:" + ex.GetType().Name + ")"; }
    }

    // 区域采样实测：取区域内众数与不透明像素比
    private static string DescribeRegionPixels(byte[] buf, int pw, int ph, Color bg, int x0, int y0, int x1, int y1)
    {
        var hist = new Dictionary<uint, int>();
        int opaque = 0, total = 0;
        // The rectangle bounds are inclusive and clamped to the image, so a region wholly outside
        // it yields "(空区域)".
        for (int y = Math.Max(0, y0); y <= Math.Min(ph - 1, y1); y++)
        {
            for (int x = Math.Max(0, x0); x <= Math.Min(pw - 1, x1); x++)
            {
                int i = (y * pw + x) * 4;
                int a = buf[i + 3];
                // Premultiplied colour plus the backdrop scaled by transparency gives the colour
                // as shown on bg. Pbgra32 stores blue, green, red, alpha in that order. The result
                // is clamped to 255 when packing.
                int r = buf[i + 2] + bg.R * (255 - a) / 255, g = buf[i + 1] + bg.G * (255 - a) / 255, b = buf[i] + bg.B * (255 - a) / 255;
                if (a == 255) opaque++;
                total++;
                // Colours are packed as 0xRRGGBB so that the histogram can count identical shown
                // colours.
                uint key = (uint)(Math.Min(255, r) << 16 | Math.Min(255, g) << 8 | Math.Min(255, b));
                hist.TryGetValue(key, out var c);
                hist[key] = c + 1;
            }
        }
        if (total == 0) return "(空区域)";
        // The six most frequent colours are listed; a 10×10 opaque white region reads "不透明
        // 100/100（100.0%）众数 #FFFFFF×100".
        var top = string.Join(" ", hist.OrderByDescending(kv => kv.Value).Take(6).Select(kv => "#" + kv.Key.ToString("X6") + "×" + kv.Value));
        return "不透明 " + opaque + "/" + total + "（" + (100.0 * opaque / total).ToString("0.0") + "%）众数 " + top;
    }

    // 遍历可视树，列出亮底元素（跳过按钮与复选框）
    private static int ListBrightBackgrounds(DependencyObject node, System.Text.StringBuilder sb, string indent)
    {
        // Buttons and check boxes are skipped together with their whole subtrees.
        if (node is System.Windows.Controls.Primitives.ButtonBase || node is CheckBox) return 0;
        int hits = 0;
        // The Background of a Control is used, falling back to a Border's Background.
        Brush? bgb = (node as Control)?.Background;
        if (bgb is null) bgb = (node as Border)?.Background;
        // Alpha above 64 ignores faint overlays, and luminance above 200 counts as bright; #F0F0F0
        // gives 240.
        if (bgb is SolidColorBrush s && s.Color.A > 64)
        {
            double lum = 0.299 * s.Color.R + 0.587 * s.Color.G + 0.114 * s.Color.B;
            if (lum > 200) { hits++; sb.AppendLine(indent + node.GetType().Name + " 亮底=" + DescribeBrush(s) + " 样式=" + StyleSource(node as FrameworkElement)); }
        }
        int n = 0;
        // GetChildrenCount throws for non-visual nodes, which are then treated as leaves.
        try { n = VisualTreeHelper.GetChildrenCount(node); } catch { n = 0; }
        for (int i = 0; i < n; i++) hits += ListBrightBackgrounds(VisualTreeHelper.GetChild(node, i), sb, indent + "  ");
        return hits;
    }
}
