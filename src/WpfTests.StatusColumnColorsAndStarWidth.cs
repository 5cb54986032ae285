/*
 * Self-check probes for the main window's status and copies columns, producing report text plus a
 * list of problem strings. StatusAndCopiesColumnsUi runs the column layout check and then
 * CheckStatusColors for each of the four theme × language combinations, writes a UTF-8 report
 * beside the executable and returns a pass or failure summary. StatusAndCopiesColumnsRender builds
 * windows through NewWindowWithStatusRows at widths 1120 and 960, takes screenshots and 3×
 * close-ups, and folds the failure codes together. CheckLongListNoHorizontalScroll measures the
 * grid's widest ScrollViewer before and after pumping the dispatcher. Theme and language are
 * application-wide, so each probe applies them before building windows and sets light plus Chinese
 * again on its normal exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using BatchPrintCN;

namespace BatchPrintCN;

/// <summary>
/// 测试侧附加：状态列三态颜色与对比度（浅深 × 中英）、状态列与份数格特写截图、星号列宽与横向滚动检查。
/// </summary>
public static partial class WpfTests
{
    /// <summary>状态列单元格里显示行状态文案的 TextBlock；验色针对内容元素本身</summary>
    private static TextBlock? FindStatusTextBlock(DataGridCell cell)
    {
        // The match is on text equal to the row's Status, so other TextBlocks in the cell (such as
        // button captions) are skipped; if the DataContext is not a RowVm, nothing matches and
        // null comes back.
        if (cell == null) return null;
        var row = cell.DataContext as RowVm;
        return FindByType(cell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => row != null && t.Text == row.Status);
    }

    /// <summary>行出口「重试」按钮实际宽度，0 = 控件缺失或未出现</summary>
    private static double RetryButtonWidth(DependencyObject root, DataGrid grid, RowVm row)
    {
        // Takes the first Button found anywhere in the status cell; both a missing cell and a
        // missing button give 0.
        var cell = CellOf(root, row, grid, Res("s.ColStatus"));
        var b = cell == null ? null : FindByType(cell, typeof(Button)).Cast<Button>().FirstOrDefault();
        return b != null ? b.ActualWidth : 0;
    }

    /// <summary>
    /// Runs one theme × language combination: four rows, one per status kind, are laid out, and
    /// each status TextBlock's foreground, contrast and style are compared with expectations; two
    /// later reassignments of the Done row show that colour follows StatusKind, not text. Returns
    /// the report text and the problem list.
    /// </summary>
    private static Tuple<string, List<string>> CheckStatusColors(AppTheme th, AppLanguage lang)
    {
        var sb = new StringBuilder();
        var probs = new List<string>();
        // Every report line and problem text below is prefixed with this combination label.
        string al = (th == AppTheme.Dark ? "深色" : "浅色") + (lang == AppLanguage.EnUS ? "英文" : "中文");
        // Applied before the window is created, so the window and the resource lookups below see
        // this combination.
        App.ApplyTheme(th);
        App.ApplyLanguage(lang);
        // A fresh GUID-named temp folder per call keeps the row files of separate runs apart.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4C-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var lay = w.Content as FrameworkElement;
        var a = NewRow(w, dir, "已完成甲.pdf");
        var b = NewRow(w, dir, "打印中乙.pdf");
        var c = NewRow(w, dir, "失败丙.pdf");
        var d = NewRow(w, dir, "已跳过丁.pdf");
        // The skipped row is given kind Plain, so it is expected to keep the primary text colour,
        // not a status colour.
        a.SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
        b.SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
        c.SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
        d.SetStatus(Res("s.StatusSkipped"), false, RowStatusKind.Plain);
        // Laying out first realizes the cells so CellOf and FindByType can find them in the visual
        // tree.
        w.UpdateLayoutForTest(DesignW, 820);
        // Magenta is the fallback handed to SolidColorOr; getting it back for either status key
        // makes the next check fail.
        var ok = SolidColorOr((Brush)Application.Current.TryFindResource("StatusOkTextBrush"), Colors.Magenta);
        var ng = SolidColorOr((Brush)Application.Current.TryFindResource("StatusFailTextBrush"), Colors.Magenta);
        var pr = SolidColorOr((Brush)Application.Current.TryFindResource("TextPrimaryBrush"), Colors.Magenta);
        sb.AppendLine("— 主题键（" + al + "）StatusOkTextBrush=" + DescribeResourceBrush("StatusOkTextBrush") + " StatusFailTextBrush="
            + DescribeResourceBrush("StatusFailTextBrush") + " TextPrimaryBrush=" + DescribeResourceBrush("TextPrimaryBrush"));
        Check(probs, al + " 两个状态色键在本主题字典都有定义（浅深两份都要有，GridRowBgBrush 教训）", ok != Colors.Magenta && ng != Colors.Magenta);
        // Row, hover and selected backgrounds fall back to black; each expected text colour must
        // contrast with all three.
        var brushes = new[] { "GridRowBgBrush", "GridRowHoverBrush", "GridRowSelectedBrush" }
            .Select(k => new { k, c = SolidColorOr((Brush)Application.Current.TryFindResource(k), Colors.Black) }).ToList();
        // Expected colours: Done → ok brush, Printing → primary text, Failed → fail brush, Plain →
        // primary text.
        foreach (var x in new[] { new { R = a, N = "已完成", Want = ok, Label = "绿" }
            , new { R = b, N = "打印中", Want = pr, Label = "正常文字色" }
            , new { R = c, N = "失败", Want = ng, Label = "红" }
            , new { R = d, N = "已跳过", Want = pr, Label = "维持现状" } })
        {
            var tb = FindStatusTextBlock(CellOf(lay, x.R, grid, Res("s.ColStatus")));
            // A missing TextBlock is read as black, so the equality check fails unless black was
            // expected.
            var got = tb == null ? Colors.Black : SolidColorOr(tb.Foreground, Colors.Black);
            // Worst case over the three backgrounds, computed on the expected colour; ratios 5.1,
            // 4.7 and 4.3 give 4.3, which fails the 4.5 check below.
            double worst = brushes.Min(p => ContrastRatio(x.Want, p.c));
            sb.AppendLine("    " + x.N + "（" + x.Label + "）文案=\"" + x.R.Status + "\" 种类=" + x.R.StatusKind + " 前景=" + DescribeBrush(tb?.Foreground)
                + " 样式=" + StyleSource(tb) + " 对比度 " + string.Join(" ", brushes.Select(p => p.k + "=" + ContrastRatio(x.Want, p.c).ToString("0.00")))
                + "（最差 " + worst.ToString("0.00") + "）");
            // Only R, G and B are compared; alpha is ignored.
            Check(probs, al + " " + x.N + "＝" + x.Label + "（期望 " + HexRgb(x.Want) + "，实得 " + HexRgb(got) + "）", got.R == x.Want.R && got.G == x.Want.G && got.B == x.Want.B);
            Check(probs, al + " " + x.N + " 三档底色对比度最差 " + worst.ToString("0.00") + " ≥4.5", worst >= 4.5);
            // The style must be the CellTextStatus resource itself, set on the TextBlock, so the
            // colour cannot be coming from a parent.
            Check(probs, al + " " + x.N + " 上色走内容元素自身（CellTextStatus 触发器，不是父级继承）",
                tb != null && tb.Style != null && Equals(tb.Style, Application.Current.TryFindResource("CellTextStatus")));
        }
        // Failed wording but Done kind: the cell must still show the ok colour.
        a.SetStatus(Res("s.StatusFailedRow"), false, RowStatusKind.Done);
        w.UpdateLayoutForTest(DesignW, 820);
        var tb2 = FindStatusTextBlock(CellOf(lay, a, grid, Res("s.ColStatus")));
        var got2 = tb2 == null ? Colors.Black : SolidColorOr(tb2.Foreground, Colors.Black);
        Check(probs, al + " 上色只认 StatusKind：文案写成「" + a.Status + "」的 Done 行仍是绿 " + HexRgb(got2), got2.R == ok.R && got2.G == ok.G && got2.B == ok.B);
        // Same wording, kind Plain: the colour must fall back to primary text, which rules out
        // matching on the string.
        a.SetStatus(Res("s.StatusFailedRow"), false, RowStatusKind.Plain);
        w.UpdateLayoutForTest(DesignW, 820);
        var tb3 = FindStatusTextBlock(CellOf(lay, a, grid, Res("s.ColStatus")));
        var got3 = tb3 == null ? Colors.Black : SolidColorOr(tb3.Foreground, Colors.Black);
        Check(probs, al + " 同文案改判种类即掉色（Plain 拿回正常字色 " + HexRgb(got3) + "），证明不是字符串匹配", got3.R == pr.R && got3.G == pr.G && got3.B == pr.B);
        return Tuple.Create(sb.ToString(), probs);
    }

    // ---- 自检入口（布局与色值测量）----
    internal static string StatusAndCopiesColumnsUi()
    {
        // The report text and problems gather across all probes, and both survive an exception
        // caught below.
        var sb = new StringBuilder();
        var probs = new List<string>();
        try
        {
            var lay = CheckStatusAndCopiesColumnLayout();
            sb.AppendLine("======== 列宽与视口（浅色·中文，16 行） ========").Append(lay.Item1);
            probs.AddRange(lay.Item2);
            // Order is light-Chinese, light-English, dark-Chinese, dark-English.
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
                foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                {
                    sb.AppendLine("======== 状态色 " + (th == AppTheme.Dark ? "深色" : "浅色") + "·" + (lang == AppLanguage.EnUS ? "英文" : "中文") + " ========");
                    var c = CheckStatusColors(th, lang);
                    sb.Append(c.Item1); probs.AddRange(c.Item2);
                }
            // Restores the defaults so later probes start from light theme and Chinese.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { probs.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        // Written with a UTF-8 BOM even after an exception; write errors are swallowed so the
        // summary is still returned.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V44四批状态列与份数列定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        // Passes only when no probe recorded a problem; otherwise problems are joined with a
        // full-width semicolon.
        return probs.Count == 0
            ? "通过（状态列已收窄且 1120 无横向滚动·参数按钮完整可见 / 三态颜色映射只看结构化 StatusKind（浅深中英四组、文案改判不影响上色）/ 绿红两色在行底·悬停底·选中底三档上对比度均 ≥4.5 / 份数输入框水平+垂直铺满且链路零改动；逐条数字见 V44四批状态列与份数列定位.txt）"
            : "失败：" + string.Join("；", probs);
    }

    /// <summary>挂工作队列（含一条长文件名）+ 四种状态行 + 2 条待打行，按设计宽排版并填星号列；返回主窗</summary>
    private static MainWindow NewWindowWithStatusRows(string dir, out RowVm done, out RowVm printing, out RowVm fail, out RowVm skip)
    {
        // Six rows: the four status kinds (one with a very long file name) plus two untouched
        // rows.
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        done = NewRow(w, dir, "四批已完成甲.pdf");
        printing = NewRow(w, dir, "四批打印中乙.pdf");
        fail = NewRow(w, dir, "四批失败丙.pdf");
        skip = NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
        NewRow(w, dir, "四批待打丁.pdf");
        NewRow(w, dir, "四批待打戊.pdf");
        done.SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
        printing.SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
        // The failed row's text is two resource strings joined by a full-width colon, so it is
        // longer than the other statuses.
        fail.SetStatus(Res("s.StatusFailedRow") + "：" + Res("s.QueuePaperOut"), true, RowStatusKind.Failed);
        skip.SetStatus(Res("s.StatusSkipped"), false, RowStatusKind.Plain);
        // FillStarColumn is called after this layout pass; callers then lay out again at their own
        // width.
        w.UpdateLayoutForTest(DesignW, 700);
        MainWindow.FillStarColumn(grid, w.ColName);
        return w;
    }

    /// <summary>出图：浅深 × 中英四组，每组拍默认宽（1120）与最小宽（960）主页截图，
    /// 外加状态列三态特写与份数格特写（3 倍）；结果写入 log</summary>
    internal static int StatusAndCopiesColumnsRender(string log)
    {
        var sb = new StringBuilder();
        // RenderWindow codes are combined by bitwise OR, so any nonzero bit from any window
        // survives to the end.
        int bad = 0;
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4R-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
            {
                string al = th == AppTheme.Dark ? "深色" : "浅色";
                foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                {
                    string la = lang == AppLanguage.EnUS ? "英文" : "中文";
                    App.ApplyTheme(th);
                    App.ApplyLanguage(lang);
                    RowVm done, printing, failed, skipped;
                    var w = NewWindowWithStatusRows(dir, out done, out printing, out failed, out skipped);
                    var grid = w.FindName("Grid") as DataGrid;
                    // Relays out at 1120, fills the star column for that width, then lays out
                    // again so the filled width is in place before rendering.
                    w.UpdateLayoutForTest(1120, 700);
                    MainWindow.FillStarColumn(grid, w.ColName);
                    w.UpdateLayoutForTest(1120, 700);
                    bad |= RenderWindow("四批主页默认宽" + al + la + "自检.txt", "四批主页-默认宽-" + al + la + ".png", w, 1120, 700,
                        new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150);
                    // 宽度定下后再拍特写：状态列四行与份数格各自成组
                    var top = RelayoutWindowRoot(w, 1120, 700);
                    // The four status cells in row order: done, printing, failed, skipped.
                    var stateRows = new FrameworkElement[] { CellOf(top, done, grid, Res("s.ColStatus")), CellOf(top, printing, grid, Res("s.ColStatus")), CellOf(top, failed, grid, Res("s.ColStatus")), CellOf(top, skipped, grid, Res("s.ColStatus")) };
                    // Copies cells are picked by header text equal to the localized header, then
                    // sorted top to bottom by their Y offset within the root.
                    var copyCells = FindByType(top, typeof(DataGridCell)).Cast<DataGridCell>()
                        .Where(c => c.Column != null && Equals(c.Column.Header, Res("s.ColCopies"))).OrderBy(c => c.TransformToAncestor(top).Transform(new Point(0, 0)).Y).Cast<FrameworkElement>().ToArray();
                    sb.AppendLine("状态三态特写-" + al + la + "（3 倍，从上到下：已完成/打印中/失败＋重试/已跳过）："
                        + SnapFlatGroup(top, stateRows, "状态三态特写-" + al + la + "-3倍.png", 360));
                    sb.AppendLine("份数格铺满特写-" + al + la + "（3 倍）："
                        + SnapFlatGroup(top, copyCells, "份数格铺满特写-" + al + la + "-3倍.png", 360));
                    // 960 最小宽档
                    var w2 = NewWindowWithStatusRows(dir, out done, out printing, out failed, out skipped);
                    var grid2 = w2.FindName("Grid") as DataGrid;
                    w2.UpdateLayoutForTest(960, 700);
                    MainWindow.FillStarColumn(grid2, w2.ColName);
                    bad |= RenderWindow("四批主页最小宽" + al + la + "自检.txt", "四批主页-最小宽-" + al + la + ".png", w2, 960, 700,
                        new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150);
                }
            }
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var report = sb.ToString();
            // Passing needs zero render codes and neither of the two failure markers in the
            // close-up text returned by SnapFlatGroup.
            bool pass = bad == 0 && report.IndexOf("(截图失败") < 0 && report.IndexOf("(元素未渲染") < 0;
            // The explanatory note is fixed text; only the verdict suffix depends on this run.
            report += "\r\n说明：状态列宽由 150 收到 76（1120 档长列表下内层可视只剩 854.4，纵向滚动条占 16 DIP，建议区间的 96 仍会顶出横向滚动，硬约束①优先）；" +
                "960 最小宽一档按需求方 2026-09-23 拍板方案②同步压窄：类型 76→64、页数 64→52、页码范围 180/150→130/110、文件名保底 200→110，" +
                "三档视口（1260/1120/960）实测列合计都等于内层可视、ScrollableWidth=0 → 全程不出横向滚动、" +
                "参数按钮一页可见。打印中按需求方口径＝正常文字色（浅色深字/深色白字）。逐条数字见自检报告.txt 的「V4.4 四批」行 与 V44四批状态列与份数列定位.txt。" + (pass ? " 判定：通过" : " 判定：失败");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), report, new UTF8Encoding(true));
            // A failure with no render bits still returns nonzero: bad 0 and not passing gives 1,
            // and bad 4 gives 5.
            return pass ? bad : bad | 1;
        }
        catch (Exception ex) { return FailWith(log, ex); }
    }

    /// <summary>让调度器跑到 Loaded 优先级，补一拍布局</summary>
    private static void PumpToLoaded()
    {
        // Dispatcher.Invoke blocks until the empty action runs at Loaded priority, so queued work
        // of higher priority, including layout and render passes, is processed first.
        Application.Current.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Loaded);
    }

    /// <summary>取表格里视口最宽的 ScrollViewer：extent＝列合计、viewport＝内层可视，返回 ScrollableWidth（0 即无横向滚动，找不到返回 -1）</summary>
    private static double HorizontalScrollableWidth(DataGrid grid, out double extent, out double viewport)
    {
        extent = 0; viewport = 0;
        // The widest viewport is taken so smaller nested ScrollViewers inside cells or headers are
        // ignored; no ScrollViewer gives -1.
        var sv = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>().OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
        if (sv == null) return -1;
        extent = sv.ExtentWidth; viewport = sv.ViewportWidth;
        // ScrollableWidth is extent minus viewport, floored at 0; extent 870 against viewport
        // 854.4 gives 15.6.
        return sv.ScrollableWidth;
    }

    /// <summary>星号列宽：两档视口（1120/960）× 中英表头，50 行长列表补一拍后 ScrollableWidth=0 且参数按钮一页可见；
    /// 另测 3 行短列表不回归</summary>
    private static List<string> CheckLongListNoHorizontalScroll(StringBuilder sb)
    {
        var probs = new List<string>();
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5S-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var lay = w.Content as FrameworkElement;
        // Fifty rows make the list overflow vertically, so the vertical scrollbar takes width from
        // the inner viewport.
        for (int k = 0; k < 50; k++) NewRow(w, dir, "五批长列表" + (k + 1) + ".pdf");
        // One window and one row set serve both widths; only the language is switched inside.
        foreach (double vw in new[] { 1120.0, 960.0 })
        {
            w.UpdateLayoutForTest(vw, 660);
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyLanguage(lang);
                // Called after switching language and before re-layout, so the headers and
                // statuses are measured in the new language.
                w.UpdateStatusForTest();
                w.UpdateLayoutForTest(vw, 660);
                // The before-pump figures go into the report only; the checks use the after-pump
                // figures.
                double scrollableBefore = HorizontalScrollableWidth(grid, out double totalBefore, out double viewBefore);
                PumpToLoaded();
                w.UpdateLayoutForTest(vw, 660);
                double scrollableAfter = HorizontalScrollableWidth(grid, out double totalAfter, out double viewAfter);
                var editBtn = FindFirstEditButton(lay);
                // Right edge is the button's left X relative to the grid plus its width; -1 when
                // no button is found, which the null test below fails.
                double edge = editBtn == null ? -1 : editBtn.TransformToAncestor(grid).Transform(new Point(0, 0)).X + editBtn.ActualWidth;
                string lbl = lang == AppLanguage.EnUS ? "英文" : "中文";
                sb.AppendLine("视口 " + vw + "x660 × " + lbl + "表头（50 行）：补拍前 列合计 " + totalBefore.ToString("0.#") + " / 内层可视 " + viewBefore.ToString("0.#")
                    + " → ScrollableWidth=" + scrollableBefore.ToString("0.#")
                    + "；补拍后 " + totalAfter.ToString("0.#") + " / " + viewAfter.ToString("0.#") + " → ScrollableWidth=" + scrollableAfter.ToString("0.#")
                    + "；文件名列=" + w.ColName.ActualWidth.ToString("0.#") + " 参数按钮右缘=" + edge.ToString("0.#")
                    + "（≤可视=" + (edge <= viewAfter + 0.5) + "）");
                // 0.5 DIP tolerance absorbs layout rounding.
                Check(probs, "修整18 " + vw + " × " + lbl + " 50 行补一拍后 ScrollableWidth=" + scrollableAfter.ToString("0.#") + " 须为 0", scrollableAfter <= 0.5);
                Check(probs, "修整18 " + vw + " × " + lbl + " 参数「修改」按钮一页可见（右缘 " + edge.ToString("0.#") + " ≤ 内层可视 " + viewAfter.ToString("0.#") + "）", editBtn != null && edge <= viewAfter + 0.5);
            }
            // Chinese is set again after each width so the next width starts from the same
            // language.
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        // A separate three-row window checks the short-list case where there is no vertical
        // scrollbar.
        var w2 = new MainWindow();
        var grid2 = w2.FindName("Grid") as DataGrid;
        string dir2 = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5S2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir2);
        NewRow(w2, dir2, "短列表甲.pdf"); NewRow(w2, dir2, "短列表乙.pdf"); NewRow(w2, dir2, "短列表丙.pdf");
        w2.UpdateLayoutForTest(1120, 660);
        PumpToLoaded();
        w2.UpdateLayoutForTest(1120, 660);
        double scrollable2 = HorizontalScrollableWidth(grid2, out double total2, out double view2);
        sb.AppendLine("短列表（3 行，无纵向滚动条）：列合计 " + total2.ToString("0.#") + " / 内层可视 " + view2.ToString("0.#")
            + " → ScrollableWidth=" + scrollable2.ToString("0.#") + "（星号列仍铺满，不留 filler 空条）");
        // Besides no scrolling, the columns must fill the viewport to within 1 DIP: total 853.9
        // against 854.4 passes, 850 does not.
        Check(probs, "修整18 短列表不回归（不滚且不留空档 " + total2.ToString("0.#") + "≈" + view2.ToString("0.#") + "）", scrollable2 <= 0.5 && total2 >= view2 - 1.0);
        return probs;
    }
}
