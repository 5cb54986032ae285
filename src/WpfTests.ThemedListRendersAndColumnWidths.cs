/*
 * Two test routines drive a real MainWindow through global theme and language changes and turn
 * what they measure into report text. ThemeColorsRender runs the dark theme and then the light
 * theme; for each it builds a fresh window with three rows, renders the whole window, and takes
 * flattened close-ups of two button groups and the grid. It writes the collected report next to
 * the executable, and its return code combines the render results with failure markers found in
 * that text. CheckStatusAndCopiesColumnLayout fills a window with 16 rows and checks column
 * widths, horizontal scrolling, the edit and retry buttons, row heights, the copies box, header
 * wrapping in both languages and the range box. It returns the report text together with the list
 * that was passed to Check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BatchPrintCN;
using BatchPrintCN.Converters;
using Microsoft.Data.Sqlite;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataObject = System.Windows.DataObject;
using FileDialog = Microsoft.Win32.FileDialog;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;

namespace BatchPrintCN;

/// <summary>
/// 深色缺陷复核：
///  ① 主列表带数据行 × 双主题各出一张图；
///  ② 做图材料：按钮区与工具栏按钮特写 × 双主题 + 边框连贯特写 × 双主题（出图按 WindowBgBrush 展平）
///  OK  判定：出图单元零截图失败，且报告里没有"元素未渲染"。
/// </summary>
public static partial class WpfTests
{
    /// <summary>
    /// Returns 0 when everything passed. Otherwise it returns the RenderWindow results ORed
    /// together, plus bit 1 when the report text carries a failure marker. Any exception is handed
    /// to FailWith with the log name.
    /// </summary>
    internal static int ThemeColorsRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        // The GUID in "N" format is 32 hex digits with no dashes, so each run gets its own temp
        // folder for the row files.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix3-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // A new MainWindow is built after each theme switch, so every window takes that pass's
            // theme resources.
            var themes = new[] { AppTheme.Dark, AppTheme.Light };
            foreach (var theme in themes)
            {
                App.ApplyTheme(theme);
                // The language is reset on every pass, so all captured text is Chinese whatever
                // state an earlier test left behind.
                App.ApplyLanguage(AppLanguage.ZhCN);   // 统一中文
                string ths = theme == AppTheme.Dark ? "深色" : "浅色";
                var w = new MainWindow();
                // ① 主列表带数据行
                NewRow(w, dir, "甲.pdf");
                NewRow(w, dir, "乙.pdf");
                // This very long name makes the name column truncate in the rendered image.
                NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版-含附件清单.pdf");
                // The render result is ORed into bad, so one failed render in either theme keeps
                // bad nonzero through the rest of the loop.
                bad |= RenderWindow("三批" + ths + "主列表自检.txt", "主列表带数据行-" + ths + ".png", w, DesignW, 820,
                    new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                // ② 做图材料
                var wFlat = RelayoutWindowRoot(w, DesignW, 820);
                sb.AppendLine("按钮区特写-" + ths + "（3 倍）：" + SnapFlatGroup(wFlat, new[] { "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }.Select(n => w.FindName(n) as FrameworkElement).ToArray(), "按钮区特写-" + ths + "-3倍.png", 360));
                sb.AppendLine("工具栏按钮特写-" + ths + "（3 倍）：" + SnapFlatGroup(wFlat, new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear" }.Select(n => w.FindName(n) as FrameworkElement).ToArray(), "工具栏按钮特写-" + ths + "-3倍.png", 360));
                var grid = w.FindName("Grid") as DataGrid;
                // 边框连贯特写
                sb.AppendLine("边框连贯特写-" + ths + "：" + SnapFlat(grid, "边框连贯特写-" + ths + ".png", 120));
            }
            // The light theme is restored after the loop so that later tests start from light.
            App.ApplyTheme(AppTheme.Light);
            // A pass needs no render bits and neither "(截图失败" nor "(元素未渲染" anywhere in the
            // accumulated snapshot lines.
            bool ok = bad == 0 && sb.ToString().IndexOf("(截图失败") < 0 && sb.ToString().IndexOf("(元素未渲染") < 0;
            sb.AppendLine("说明：本批出图统一按 WindowBgBrush 展平（无 alpha 空洞）；深色行底/按钮字色的逐条数字判定见 自检报告.txt 的「V4.4 三批」行 与 V44Fix3深色缺陷定位.txt。" + (ok ? " 判定：通过" : " 判定：失败"));
            // UTF8Encoding(true) writes a byte-order mark ahead of the Chinese text. The file
            // lands in AppContext.BaseDirectory under the name given by the caller.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), sb.ToString(), new UTF8Encoding(true));
            // Example: if bad is 0 but a marker was found, the result is 1. If bad is 4 and the
            // check failed, the result is 5.
            return ok ? bad : bad | 1;
        }
        catch (Exception ex) { return FailWith(log, ex); }
    }

    /// <summary>
    /// 列宽核验 ＋ 份数输入框满尺寸：
    ///  ① 状态/份数两列声明宽度核验；② 类型/页数两列实测宽度核验；
    ///  ③ 最小窗宽 960 仍不出横向滚动；
    ///  ④ 默认窗宽 1120 不出横向滚动；
    ///  ⑤ 失败态状态文字不折行 + 重试按钮在位；⑥ 行高一致；
    ///  ⑦ 份数输入框铺满（不写死底色）× 双语列头一行，页码范围水印回归。
    /// 返回 (报告行, 检查项)。
    /// </summary>
    static Tuple<string, List<string>> CheckStatusAndCopiesColumnLayout()
    {
        var sb = new StringBuilder();
        var f = new List<string>();
        // Light theme and Chinese are fixed first because the column lookups below compare headers
        // against the Chinese resource strings.
        App.ApplyTheme(AppTheme.Light);       // 出图统一浅色，方便目视核对
        App.ApplyLanguage(AppLanguage.ZhCN);
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix4L-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        var card = w.Content as FrameworkElement;
        var lstL = new List<RowVm>();
        // Sixteen rows are enough to bring up the vertical scrollbar at a height of 660, as the
        // report line notes.
        for (int i = 0; i < 16; i++) lstL.Add(NewRow(w, dir, "四批量宽" + (i + 1) + ".pdf"));
        // Only row 0 is set to failed, which gives its status cell a retry button. Row 1 stays in
        // its normal state and is used for the status-text width reading.
        lstL[0].SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
        // FirstOrDefault gives null when no header matches the current resource text, and
        // colStatus, colCopies and colRange are dereferenced just below.
        var colStatus = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColStatus")));
        var colCopies = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColCopies")));
        var colType = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColType")));
        var colPages = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColPages")));
        var colRange = grid.Columns.Cast<DataGridColumn>().FirstOrDefault(c => Equals(c.Header, Res("s.ColRange")));
        // ---- ① 列宽声明值（结构门）----
        sb.AppendLine("— 列宽口径（声明值）：状态 Width=" + colStatus.Width + " MinWidth=" + colStatus.MinWidth +
            "；份数 Width=" + colCopies.Width + " MinWidth=" + colCopies.MinWidth + "；页码范围 Width=" + colRange.Width + " MinWidth=" + colRange.MinWidth);
        // Width is a DataGridLength, and IsAbsolute is false for Auto or star widths, so those
        // fail no matter what their value is.
        Check(f, "修整16a 状态列已收窄（声明 Width ≤ 110 且 MinWidth ≤ 110，原 150/110）",
            colStatus.Width.IsAbsolute && colStatus.Width.Value <= 110 && colStatus.MinWidth <= 110);
        Check(f, "修整17b 份数列已加宽（声明 Width ≥ 88 / MinWidth ≥ 72，原 68/60）",
            colCopies.Width.IsAbsolute && colCopies.Width.Value >= 88 && colCopies.MinWidth >= 72);
        // ---- ④/③ 宽窄三档实测横向滚动＋按钮完整 ----
        foreach (double cw in new[] { DesignW, 1120, 960 })
        {
            w.UpdateLayoutForTest(cw, 660);
            // Layout runs, then the star column is filled, then layout runs again, so the readings
            // include the name column's filled width.
            MainWindow.FillStarColumn(grid, w.ColName);
            w.UpdateLayoutForTest(cw, 660);
            // Of all nested ScrollViewers, the one with the widest viewport is taken as the grid's
            // main scroller.
            var sv = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>()
                         .OrderByDescending(s => s.ViewportWidth).FirstOrDefault();
            double colsSum = grid.Columns.Cast<DataGridColumn>().Sum(c => c.ActualWidth);
            double vp = sv == null ? 0 : sv.ViewportWidth;
            // With no ScrollViewer, vp is 0 and ws is -1; the report then shows those values.
            double ws = sv == null ? -1 : sv.ScrollableWidth;
            var btn = FindFirstEditButton(card);
            // 按钮右缘按内层 ScrollViewer 的坐标系量，与其可视宽可比
            double btnRight = (btn != null && sv != null) ? btn.TransformToAncestor(sv).Transform(new Point(0, 0)).X + btn.ActualWidth : -1;
            // The 0.5 allows for sub-pixel rounding. A width above 4 rules out a collapsed button,
            // and btnRight > 0 excludes the -1 value.
            bool btnFit = btn != null && btn.ActualWidth > 4 && btnRight <= vp + 0.5 && btnRight > 0;
            var cellWide = CellOf(card, lstL[1], grid, Res("s.ColStatus"));
            var tbWide = FindStatusTextBlock(cellWide);
            sb.AppendLine("视口 " + cw + "x660（16 行，纵向滚动条在位）：列合计 " + colsSum.ToString("0.#") +
                " / 表格宽 " + grid.ActualWidth.ToString("0.#") +
                " / 内层可视 " + vp.ToString("0.#") + "（ScrollableWidth=" + ws.ToString("0.#") + "）→ 横向滚动 " +
                (ws > 0.5 ? "出" : "不出") + "；状态列实测=" + colStatus.ActualWidth.ToString("0.#") +
                " 份数列实测=" + colCopies.ActualWidth.ToString("0.#") + "；参数「修改」按钮右缘=" + btnRight.ToString("0.#") +
                " → 完整可见=" + (btnFit ? "是" : "否") + "；状态文字实占=" + (tbWide == null ? "—" : tbWide.ActualWidth.ToString("0.#") + "/" + (cellWide != null ? cellWide.ActualWidth.ToString("0.#") : "?")) +
                "；重试按钮宽=" + RetryButtonWidth(card, grid, lstL[0]).ToString("0.#") + " 参数按钮宽=" + (btn == null ? 0 : btn.ActualWidth).ToString("0.#"));
            if (cw > 1120.5) Check(f, "修整16a 宽窗（" + DesignW + "）无横向滚动且参数按钮完整可见（ScrollableWidth=" + ws.ToString("0.#") + "）", ws <= 0.5 && btnFit);
            if (Math.Abs(cw - 1120) < 0.5)
            {
                Check(f, "修整16a 默认窗宽 1120（需求方真机口径）横向不滚动（列合计 " + colsSum.ToString("0.#") + " / 内层可视 " + vp.ToString("0.#") + " / ScrollableWidth=" + ws.ToString("0.#") + "）", ws <= 0.5);
                Check(f, "修整16a 默认窗宽 1120 参数「修改」按钮完整可见（右缘 " + btnRight.ToString("0.#") + " ≤ 可视 " + vp.ToString("0.#") + "）", btnFit);
                // 110.5 lets the measured width round a little past the declared 110.
                Check(f, "修整16a 状态列实测宽 ≤ 110（" + colStatus.ActualWidth.ToString("0.#") + "）", colStatus.ActualWidth <= 110.5);
            }
            if (cw < 960.5)
            {
                Check(f, "修整16a① 最小窗宽 960 也不出横向滚动（列合计 " + colsSum.ToString("0.#") + " ≤ 内层可视 " + vp.ToString("0.#") + "，ScrollableWidth=" + ws.ToString("0.#") + "）", ws <= 0.5);
                Check(f, "修整16a① 最小窗宽 960 参数「修改」按钮一页可见（右缘 " + btnRight.ToString("0.#") + " ≤ 可视 " + vp.ToString("0.#") + "）", btnFit);
                // The 109.5 threshold is the 110 floor minus rounding.
                Check(f, "修整16a① 最小窗宽 960 文件名实得宽（保底 110 生效、仍可截断看全名）", w.ColName.ActualWidth >= 109.5);
            }
        }
        // The window goes back to the default width before the cells are inspected.
        w.UpdateLayoutForTest(1120, 660);
        // ---- ⑤ 失败态：文字不折行＋省略号；重试按钮在状态单元格在位 ----
        var cellFail = CellOf(card, lstL[0], grid, Res("s.ColStatus"));
        var tbFail = FindStatusTextBlock(cellFail);
        var retry = cellFail == null ? null : FindByType(cellFail, typeof(Button)).Cast<Button>().FirstOrDefault();
        Check(f, "修整16a② 失败态状态文字仍不折行+省略号截断", tbFail != null && tbFail.TextWrapping == TextWrapping.NoWrap && tbFail.TextTrimming == TextTrimming.CharacterEllipsis && tbFail.ActualWidth <= cellFail.ActualWidth + 0.5);
        Check(f, "修整16a③ 失败态「重试」按钮在窄列里完整在位（宽 " + (retry == null ? 0 : retry.ActualWidth).ToString("0.#") + "，可见=" + (retry != null && retry.Visibility == Visibility.Visible).ToString() + "）",
            retry != null && retry.Visibility == Visibility.Visible && retry.ActualWidth > 20 && cellFail != null && retry.ActualWidth <= cellFail.ActualWidth + 0.5);
        // Rows with zero height are left out, so only laid-out rows are compared.
        var rowHeights = FindByType(card, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).Select(r => r.ActualHeight).ToList();
        // Every height must be within 0.2 of the first row, and the first row must lie between 36
        // and 37.6.
        Check(f, "修整16a② 行高不随状态文字长（16 行等高 36~37.6）", rowHeights.Count > 0 && rowHeights.All(h => Math.Abs(h - rowHeights[0]) < 0.2) && rowHeights[0] >= 36 && rowHeights[0] <= 37.6);
        // ---- ⑦ 份数输入框铺满 ----
        var cellCopies = CellOf(card, lstL[0], grid, Res("s.ColCopies"));
        var tbCopies = cellCopies == null ? null : FindByType(cellCopies, typeof(TextBox)).Cast<TextBox>().FirstOrDefault();
        // Padding is subtracted so the box only has to fill the content area. For example, a
        // 90-wide cell with 4+4 padding needs a box at least 81 wide (90-8-1).
        double cellPad = cellCopies == null ? 0 : cellCopies.Padding.Left + cellCopies.Padding.Right;
        sb.AppendLine("— 份数格实测：单元格 " + (cellCopies == null ? 0 : cellCopies.ActualWidth).ToString("0.#") + "x" + (cellCopies == null ? 0 : cellCopies.ActualHeight).ToString("0.#") +
            "，输入框 " + (tbCopies == null ? 0 : tbCopies.ActualWidth).ToString("0.#") + "x" + (tbCopies == null ? 0 : tbCopies.ActualHeight).ToString("0.#") +
            "（单元格左右内边距 " + cellPad.ToString("0.#") + "，格内样式=" + (cellCopies == null || cellCopies.Style == null ? "—" : (cellCopies.Style == grid.CellStyle ? "GridCellLine" : "GridCellLineFill")) + "）");
        Check(f, "修整17a 份数输入框水平铺满（实占宽 ≥ 列宽-内边距-1）", tbCopies != null && cellCopies != null && tbCopies.HorizontalAlignment == HorizontalAlignment.Stretch && tbCopies.ActualWidth >= cellCopies.ActualWidth - cellPad - 1);
        Check(f, "修整17a 份数输入框垂直铺满（实占高 ≥ 单元格高-1.5，修整12 只做了水平）", tbCopies != null && cellCopies != null && tbCopies.VerticalAlignment == VerticalAlignment.Stretch && tbCopies.ActualHeight >= cellCopies.ActualHeight - 1.5);
        // The box text must equal the VM's Copies string. TwoWay with PropertyChanged means each
        // keystroke is pushed back to the source.
        Check(f, "修整17c 份数链路零改动（VM 仍 string、转换器仍 TwoWay/PropertyChanged）",
            tbCopies != null && tbCopies.Text == lstL[0].Copies &&
            tbCopies.GetBindingExpression(TextBox.TextProperty) != null &&
            tbCopies.GetBindingExpression(TextBox.TextProperty).ParentBinding.Mode == BindingMode.TwoWay &&
            tbCopies.GetBindingExpression(TextBox.TextProperty).ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.PropertyChanged);
        // A brush that is not a SolidColorBrush falls back to black with alpha 255, so it fails;
        // only a null or fully transparent background passes.
        Check(f, "修整17d 份数输入框不写死底色（透明底＝随行底，天然随主题）",
            tbCopies != null && (tbCopies.Background == null || SolidColorOr(tbCopies.Background, Colors.Black).A == 0));
        Check(f, "修整17a 份数输入框走极简模板（CellBoxFill，铺满后不再露库模板那圈圆角内框）",
            tbCopies != null && Equals(tbCopies.Style, Application.Current.TryFindResource("CellBoxFill")) && tbCopies.Template != null &&
            tbCopies.BorderThickness.Left == 0 && tbCopies.BorderThickness.Bottom == 0);
        // 格子树内零不透明底色（底色只跟随行）
        int solid = 0;
        { var st = new Stack<DependencyObject>(); if (cellCopies != null) st.Push(cellCopies);
          while (st.Count > 0) { var d = st.Pop();
              var bgb = (d as Control)?.Background ?? (d as Border)?.Background;
              if (bgb is SolidColorBrush sb2 && sb2.Color.A > 0) solid++;
              // If GetChildrenCount throws, the count stays 0 and that node is treated as a leaf.
              int cc = 0; try { cc = VisualTreeHelper.GetChildrenCount(d); } catch { }
              for (int i = 0; i < cc; i++) st.Push(VisualTreeHelper.GetChild(d, i)); } }
        Check(f, "修整17d 份数格子树内不画任何不透明底色（铺满后底色只跟行底；实测亮底对象 " + solid + " 个）", solid == 0);
        // Actual widths must be within 0.6 of 64 for the type column and 72 for the pages column.
        Check(f, "修整17 类型/页数列按方案②同步收窄（64 / 60，原 76 / 64；页数 72＝V4.9 修2 列宽实测后微调，见 V44Tests 修整2 那条报备）",
            colType != null && colPages != null && Math.Abs(colType.ActualWidth - 64) < 0.6 && Math.Abs(colPages.ActualWidth - 72) < 0.6);
        // ✦ 外文化列头目视：双语都一行
        foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
        {
            App.ApplyLanguage(lang);
            // Layout is redone after each language switch so the header text is measured again.
            w.UpdateLayoutForTest(1120, 660);
            var hs = FindByType(card, typeof(DataGridColumnHeader)).Cast<DataGridColumnHeader>()
                         .Where(h => !(h.Content is string) || !string.IsNullOrEmpty((string)h.Content))
                         .SelectMany(h => FindByType(h, typeof(TextBlock)).Cast<TextBlock>()).Where(t => t.ActualHeight > 0).ToList();
            // A height above 22.5 is taken to mean a wrapped second line; the check text lists at
            // most four offenders.
            var bad = hs.Where(t => t.ActualHeight > 22.5).Select(t => "\"" + t.Text + "\"高" + t.ActualHeight.ToString("0.#")).ToList();
            // At least six header TextBlocks are required, so an empty header set fails instead of
            // passing trivially.
            Check(f, "修整16② 列头" + (lang == AppLanguage.EnUS ? "英文" : "中文") + "实测单行（offender=" + string.Join("，", bad.Take(4)) + "）", hs.Count >= 6 && bad.Count == 0);
        }
        App.ApplyLanguage(AppLanguage.ZhCN);
        w.UpdateLayoutForTest(1120, 660);
        // 回归：页码范围输入框与水印仍在位
        w.UpdateLayoutForTest(1120, 660);
        // The first TextBox named "RangeBox" in the window's visual tree is the range input.
        var rb = FindByType(card, typeof(TextBox)).Cast<TextBox>().FirstOrDefault(t => Equals(t.Name, "RangeBox"));
        Check(f, "修整7/12 回归：页码范围列输入框与水印仍在位（水印随值显隐）", rb != null && FindWatermark(card, lstL[0], grid) != null);
        return Tuple.Create(sb.ToString(), f);
    }

    /// <summary>
    /// This returns the first button whose Style is the "BtnEdit" resource, or null. The b.Style !=
    /// null test stops an unstyled button from matching when TryFindResource returns null.
    /// </summary>
    static Button FindFirstEditButton(DependencyObject root)
    {
        return FindByType(root, typeof(Button)).Cast<Button>().FirstOrDefault(
            b => b.Style != null && Equals(b.Style, Application.Current.TryFindResource("BtnEdit")));
    }
}
