/*
 * Runs one theme and language pass of the page-range feedback self-test against a freshly built
 * main window. Six sample rows are created and laid out, and their page-count cells, tooltips,
 * range-box bubble, red text and status column are read back. Each expectation is passed to Check
 * with the shared list a, and a readable trace goes into sb. Later sections depend on earlier
 * ones: the blur check reuses the bubble opened just before it, and the status and row-height
 * checks reuse rows and heights captured earlier. The temporary directory holding the sample files
 * is removed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// 页数范围列自检：页数列按结构化枚举上色（合法 / 部分生效 / 全部无效 / 未填 / 页数未知），
    /// 页数格与范围格悬停提示与气泡同源；气泡聚焦即开、失焦即收，判据命中时朝上翻转；
    /// 范围格零有效页码时文字改红，"无效 + 聚焦"时加红框；Office 行回填真实页数后升级成三态；
    /// 状态列与文件日志的告警；行高锁死在 RowHeight ~ RowHeight+1.6。
    /// </summary>
    private static List<string> RangeFeedbackRows(AppTheme th, AppLanguage lang, StringBuilder sb)
    {
        // Collects the outcome of every Check call in this pass; the caller receives it as the
        // return value.
        var a = new List<string>();
        // Label such as dark plus English that prefixes every check and trace line, so results
        // from several passes stay distinguishable.
        var combo = (th == AppTheme.Dark ? "深色" : "浅色") + (lang == AppLanguage.EnUS ? "英文" : "中文");
        // Theme and language are applied before the window is built, so resource lookups and
        // localized strings below resolve for this combination.
        App.ApplyTheme(th);
        App.ApplyLanguage(lang);
        // A GUID-suffixed temp folder keeps sample files from separate passes or runs apart; it is
        // deleted at the end.
        var dir = Path.Combine(Path.GetTempPath(),
            "BatchPrintCNV49R-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var win = new MainWindow();
        var grid = win.FindName("Grid") as DataGrid;
        var rootPanel = win.Content as FrameworkElement;
        // 五行范围样本 + 一行 Office 待转换样本（页数未知）
        var vRangeOk = NewRangeRow(win, dir, "甲-有效.pdf");
        // Each RangeText value is chosen to land in one outcome class: "1" is fully valid,
        // "1-8,13" has 8 valid pages plus one page out of range, "99" has none valid, the unset
        // row has no range, and "３－５" is full-width input.
        vRangeOk.RangeText = "1";
        var vRangePart = NewRangeRow(win, dir, "乙-部分超出.pdf");
        vRangePart.RangeText = "1-8,13";
        var vRangeBad = NewRangeRow(win, dir, "丙-无效.pdf");
        vRangeBad.RangeText = "99";
        var vRangeNone = NewRangeRow(win, dir, "丁-未填.pdf");
        var vRangeWide = NewRangeRow(win, dir, "戊-全角.pdf");
        vRangeWide.RangeText = "３－５";
        // The Office row has no page total yet, so its "3" can only give the unknown state that
        // shows "—".
        var vOffice = NewOfficeRow(win, dir, "己-待转换.docx");
        vOffice.RangeText = "3";
        // Layout is run, the dispatcher is pumped to Loaded, then layout runs again, so generated
        // grid rows and cells are measured before they are inspected.
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        win.UpdateLayoutForTest(DesignW, 820);
        // Magenta is the fallback passed for missing keys; the check below treats a Magenta
        // warning color as the key being absent from the current theme dictionary.
        var cOk = SolidColorOr((Brush)App.Current.TryFindResource("StatusOkTextBrush"), Colors.Magenta);
        var cWarn = SolidColorOr((Brush)App.Current.TryFindResource("StatusWarnTextBrush"), Colors.Magenta);
        var cFail = SolidColorOr((Brush)App.Current.TryFindResource("StatusFailTextBrush"), Colors.Magenta);
        var cText = SolidColorOr((Brush)App.Current.TryFindResource("TextPrimaryBrush"), Colors.Magenta);
        sb.AppendLine("======== " + combo + " ========");
        sb.AppendLine("— 主题键：黄=" + DescribeResourceBrush("StatusWarnTextBrush")
            + " 绿=" + DescribeResourceBrush("StatusOkTextBrush")
            + " 红=" + DescribeResourceBrush("StatusFailTextBrush"));
        // ---------- 黄键本身够不够亮 ----------
        Check(a, combo + " 黄键在当前主题字典有定义（浅深两份都要有＝GridRowBgBrush 教训）",
            cWarn != Colors.Magenta);
        var rowBgKeys = new[]
        {
            "GridRowBgBrush", "GridRowHoverBrush", "GridRowSelectedBrush",
        };
        // Each row background (normal, hover, selected) is resolved with Black as fallback, and
        // the yellow text is later measured against all three.
        var rowBgs = rowBgKeys
            .Select(k => new { k, c = SolidColorOr((Brush)App.Current.TryFindResource(k), Colors.Black) })
            .ToList();
        // The worst case over the three backgrounds decides; 4.5 is the usual minimum contrast
        // ratio for normal-size text. Green is logged for comparison only.
        var warnMin = rowBgs.Min(b => ContrastRatio(cWarn, b.c));
        var okMin = rowBgs.Min(b => ContrastRatio(cOk, b.c));
        sb.AppendLine("    黄字对比度 " + string.Join(" ", rowBgs.Select(b =>
            b.k + " " + ContrastRatio(cWarn, b.c).ToString("0.00")))
            + "（最差 " + warnMin.ToString("0.00") + "；同批绿 "
            + okMin.ToString("0.00") + "）");
        Check(a, combo + " 页数列/状态列的黄字在三档底色上对比度最差 "
            + warnMin.ToString("0.00") + " ≥4.5",
            warnMin >= 4.5);
        // ---------- 页数列：每种结论各一格 ----------
        var cells = new[]
        {
            new { R = vRangeOk, Text = CountText(1, RangeTotal), Want = cOk, N = "全部有效", Mark = RangeMark.Ok },
            new { R = vRangePart, Text = CountText(8, RangeTotal), Want = cWarn, N = "部分超出", Mark = RangeMark.Partial },
            new { R = vRangeBad, Text = Res("s.RangeBadShort"), Want = cFail, N = "零有效", Mark = RangeMark.Invalid },
            new { R = vRangeNone, Text = RangeTotal + " 页", Want = cText, N = "未填范围", Mark = RangeMark.None },
            new { R = vRangeWide, Text = CountText(3, RangeTotal), Want = cOk, N = "全角输入", Mark = RangeMark.Ok },
            new { R = vOffice, Text = "—", Want = cOk, N = "Office 未转换（页数未知）", Mark = RangeMark.Unknown },
        };
        // One pass per expected outcome: text and RangeState must match together, the foreground
        // must equal the expected brush by RGB (alpha ignored), the style must be CellTextPages
        // itself, and the text must fit its cell.
        foreach (var c in cells)
        {
            var tb = PagesTextOf(rootPanel, grid, c.R);
            // A missing cell yields Black, which fails the color checks instead of throwing.
            var color = tb == null ? Colors.Black : SolidColorOr(tb.Foreground, Colors.Black);
            // need is the width the current PagesText requires in that TextBlock's font; colW is
            // what layout actually granted.
            var need = TextNeedWidth(tb, c.R.PagesText);
            var colW = tb == null ? 0 : tb.ActualWidth;
            sb.AppendLine("    " + c.N + "：范围=\"" + c.R.RangeText + "\" 页数列=\"" + c.R.PagesText
                + "\"（前景 " + HexRgb(color) + "，期望 " + HexRgb(c.Want) + "）种类="
                + c.R.RangeState + " 样式=" + StyleSource(tb)
                + " 文案需宽=" + need.ToString("0.#") + " 实得=" + colW.ToString("0.#")
                + "/" + ColW(grid, Res("s.ColPages")).ToString("0.#"));
            Check(a, combo + " " + c.N + "（范围 \"" + c.R.RangeText + "\"）→ 页数列=\""
                + c.Text + "\"、种类=" + c.Mark,
                c.R.PagesText == c.Text && c.R.RangeState == c.Mark);
            Check(a, combo + " " + c.N + " 上色只认结构化种类（期望 "
                + HexRgb(c.Want) + "，实得 " + HexRgb(color) + "）",
                color.R == c.Want.R && color.G == c.Want.G && color.B == c.Want.B);
            Check(a, combo + " " + c.N + " 上色走内容元素自身（CellTextPages 触发器，不是父级继承＝"
                + "缺陷B 教训）",
                tb != null && tb.Style != null
                && object.Equals(tb.Style, App.Current.TryFindResource("CellTextPages")));
            // The 0.5 DIP tolerance absorbs layout rounding when text and cell width are nearly
            // equal.
            Check(a, combo + " " + c.N + " 页数列文案在 60 DIP 列里放得下（需 "
                + need.ToString("0.#") + " ≤ 实得 " + colW.ToString("0.#") + "；放不下就按"
                + "修2 口径缩文案、全称留气泡与提示）",
                tb != null && need <= colW + 0.5);
        }
        // 列宽实测：记下几种写法的需宽便于复核
        var probeTb = PagesTextOf(rootPanel, grid, vRangePart);
        // The partial row's cell serves as a ruler: candidate strings are measured in its font and
        // logged, so the formats can be compared against the real cell width.
        var probeW = probeTb == null ? 0 : probeTb.ActualWidth;
        var alts = new[] { "8/12 页", "8/12页", "8/12", "100/120 页", "100/120", "未生效", "invalid", "12 页" };
        sb.AppendLine("    列宽实测：单元格实得 " + probeW.ToString("0.#") + " DIP（列宽 "
            + ColW(grid, Res("s.ColPages")).ToString("0.#") + "），几种写法需宽 "
            + string.Join(" ", alts.Select(s => "\"" + s + "\"=" + TextNeedWidth(probeTb, s)
                .ToString("0.#")))
            + "；本版页数列文案=\"" + Res("s.RangeCountFmt") + "\" 短文=\""
            + Res("s.RangeBadShort") + "\"");
        // The localized count format is filled with 8 and 12 and measured, together with the short
        // invalid text; both must fit the same cell width.
        Check(a, combo + " 修2 页数列文案在 60 DIP 列宽内不截断（列头不折行的同一预算；缩文案优先，"
            + "不动列宽体系）",
            TextNeedWidth(probeTb, Res("s.RangeCountFmt")
                .Replace("{0}", "8").Replace("{1}", "12")) <= probeW + 0.5
            && TextNeedWidth(probeTb, Res("s.RangeBadShort")) <= probeW + 0.5);
        // 反证："无效"信号（IsRangeInvalid，零有效页码才置真）只落在无效那行
        Check(a, combo + " 修2 只有零有效页码的行置 IsRangeInvalid，其余行不误置位",
            vRangeBad.IsRangeInvalid && !vRangeOk.IsRangeInvalid && !vRangePart.IsRangeInvalid
            && !vRangeNone.IsRangeInvalid && !vOffice.IsRangeInvalid);
        // 逐键联动：页数列跟每次输入走，清空回到现状文案
        var hits = 0;
        // seq records each PagesText value as a notification arrives, so both the count and the
        // order of updates can be asserted.
        var seq = "";
        vRangeNone.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RowVm.PagesText))
            {
                hits++;
                seq += "|" + vRangeNone.PagesText;
            }
        };
        // Typing "2" gives one page, "2-4" gives three (2, 3, 4), and clearing returns to the
        // plain total. That is three PagesText notifications, so hits must be exactly 3.
        vRangeNone.RangeText = "2";
        vRangeNone.RangeText = "2-4";
        vRangeNone.RangeText = "";
        sb.AppendLine("    逐键：PropertyChanged(PagesText) 次数=" + hits + " 依次=\""
            + vRangeNone.PagesText + "\"" + seq.Replace("|", " ｜"));
        Check(a, combo + " 修2 逐键联动：打字两次→页数列通知两次（" + CountText(1, RangeTotal)
            + "→" + CountText(3, RangeTotal) + "），清空后回到现状文案\"" + RangeTotal + " 页\"",
            hits == 3 && seq == "|" + CountText(1, RangeTotal) + "|" + CountText(3, RangeTotal)
                + "|" + RangeTotal + " 页");
        // ---------- 页数格与范围格悬停＝与气泡同一份结论 ----------
        foreach (var t in new[]
        {
            new { R = vRangeOk, Want = Tip("s.RangeTipOkFmt",
                ListOf("1", RangeTotal), "1", "12") },
            new { R = vRangePart, Want = Tip("s.RangeTipPartialFmt",
                "8", ListOf("1-8,13", RangeTotal), "1") },
            new { R = vRangeBad, Want = Tip("s.RangeTipBadFmt", "12") },
            new { R = vRangeNone, Want = Tip("s.RangeTipEmptyFmt", "12") },
            new { R = vRangeWide, Want = Tip("s.RangeTipOkFmt",
                ListOf("３－５", RangeTotal), "3", "12") + "\n" + Res("s.RangeTipFullWidth") },
            new { R = vOffice, Want = Tip("s.RangeTipUnknownOkFmt",
                ListOf("3", 0)) },
        })
        {
            // For each row, the page-cell tooltip, the range-box tooltip and RangeHint must be one
            // string, equal to the localized format built here. The tooltip delay must be 1000 ms.
            var ctbWithTip = PagesTextOf(rootPanel, grid, t.R);
            // The full-width row expects the normal valid tip for pages 3 to 5 (count "3"), plus a
            // separate full-width notice on its own line.
            var box = win.RangeBoxForTest(t.R);
            var fromCell = ctbWithTip == null ? null : ctbWithTip.ToolTip as string;
            var fromBox = box == null ? null : box.ToolTip as string;
            sb.AppendLine("    修5 范围=\"" + t.R.RangeText + "\"：页数列提示="
                + "\"" + (fromCell ?? "").Replace("\n", "⏎") + "\" 范围格提示与 VM 同="
                + (fromBox == t.R.RangeHint) + " 延迟=" + (ctbWithTip == null ? "-"
                    : ToolTipService.GetInitialShowDelay(ctbWithTip) + ""));
            Check(a, combo + " 修5 页数格与范围格悬停＝与气泡同一份结论（\"" + (t.R.RangeHint ?? "").Replace("\n", "⏎")
                + "\"），延迟 1 秒与现有单元格提示同口径",
                fromCell == t.R.RangeHint && fromBox == t.R.RangeHint
                && fromCell == t.Want && ctbWithTip != null
                && ToolTipService.GetInitialShowDelay(ctbWithTip) == 1000);
        }
        // ---------- 气泡节点：挂在范围格模板里、锚定输入框、聚焦即开/失焦即收、不占布局 ----------
        var rangeBox = win.RangeBoxForTest(vRangeOk);
        // The bubble is the Popup inside the valid row's range box template; its child Border
        // holds the TextBlock whose text is compared with RangeHint.
        var bb = MainWindow.RangeBubbleOf(rangeBox);
        var bbChild = bb == null ? null : bb.Child as Border;
        var bbText = bbChild == null ? null : bbChild.Child as TextBlock;
        sb.AppendLine("    修3 气泡节点：Popup 取得=" + (bb != null) + " 锚定输入框="
            + (bb != null && bb.PlacementTarget == rangeBox)
            + " 不接收焦点=" + (bb != null && !bb.Focusable) + " 初始收起=" + (bb != null && !bb.IsOpen));
        Check(a, combo + " 修3 气泡挂在范围格模板里、锚定输入框、不接收焦点且默认收起（不占布局空间）",
            bb != null && bb.PlacementTarget == rangeBox && !bb.Focusable && !bb.IsOpen);
        // Calls the focus handler directly, because a window that is never shown may not give real
        // keyboard focus. It expects the bottom placement with a +2 offset.
        win.OpenRangeBubbleOnFocus(rangeBox);
        var openPlacement = bb.Placement == PlacementMode.Bottom
            && Math.Abs(bb.VerticalOffset - 2) < 0.01;
        var openText = bbText == null ? null : bbText.Text;
        var openedByFocus = bb.IsOpen;
        // Forcing IsOpen true shows whether the Popup can open at all in this headless window; the
        // result is only logged, not asserted.
        bb.IsOpen = true;
        var openAfterForcing = bb.IsOpen;
        // The blur handler runs on the bubble as it was left above, so closedByBlur is the state
        // that handler leaves.
        win.CloseRangeBubbleOnBlur(rangeBox);
        var closedByBlur = !bb.IsOpen;
        // Passing true makes the bubble flip, expected as Placement Top with a -2 offset, the
        // mirror of the normal downward placement.
        MainWindow.OpenRangeBubble(rangeBox, true);
        var flippedPlacement = bb.Placement == PlacementMode.Top
            && Math.Abs(bb.VerticalOffset + 2) < 0.01;
        sb.AppendLine("    修3 聚焦（事件方法体）：落点朝下＋offset 2＝" + openPlacement
            + "，气泡文本=\"" + (openText ?? "").Replace("\n", "⏎") + "\" 与页数列同源="
            + (openText == vRangeOk.RangeHint) + "；失焦→IsOpen=" + bb.IsOpen + "（收＝"
            + closedByBlur + "）");
        sb.AppendLine("    修3 环境对照：无头窗口里 IsOpen 置真后实取＝" + openAfterForcing
            + "（聚焦后＝" + openedByFocus + "；Popup 需要 PlacementTarget 有 PresentationSource "
            + "才能落浮层，本机自检窗口从未上屏 → 浮层可见性交渲染特写与真机复验）");
        Check(a, combo + " 修3 聚焦→朝同一 Popup 发开请求（锚点＋落点＋offset 2 实取）、失焦→收，气泡内容就是那一条同源结论",
            openPlacement && closedByBlur && openText == vRangeOk.RangeHint
            && bb.PlacementTarget == rangeBox);
        sb.AppendLine("    修3 朝上分支：Placement=" + bb.Placement + " VerticalOffset="
            + bb.VerticalOffset + " 映射＝" + flippedPlacement);
        Check(a, combo + " 修3 判据命中时气泡朝上翻转（Placement=Top + 负偏移，防出屏）",
            flippedPlacement);
        // 气泡三类结论互异 + 全角加注独立成行
        var tipOk = Tip("s.RangeTipOkFmt", ListOf("1", RangeTotal), "1", "12");
        var tipPart = Tip("s.RangeTipPartialFmt", "8", ListOf("1-8,13", RangeTotal), "1");
        var tipBad = Tip("s.RangeTipBadFmt", "12");
        sb.AppendLine("    修3 三类结论：✓\"" + tipOk + "\" ⚠\"" + tipPart + "\" ✗\"" + tipBad
            + "\"；全角加注行=\"" + vRangeWide.RangeHint.Split('\n').Last() + "\"");
        Check(a, combo + " 修3 三类结论文本各一条（✓ 将打印第 X 页 / ⚠ X 页生效+Y 个超出已忽略 / "
            + "✗ 未识别到有效页码将按全部 12 页打印），与页数列同一次解析",
            vRangeOk.RangeHint == tipOk && vRangePart.RangeHint == tipPart && vRangeBad.RangeHint == tipBad);
        // The full-width note must be the last part of the full-width row's hint and absent from
        // the half-width "1" row.
        Check(a, combo + " 修3 全角输入时气泡加注\"" + Res("s.RangeTipFullWidth")
            + "\"，半角输入不加",
            vRangeWide.RangeHint.EndsWith(Res("s.RangeTipFullWidth"))
            && !vRangeOk.RangeHint.Contains(Res("s.RangeTipFullWidth")));
        // 翻转判据：量空间而非猜"最后一行"
        var up1 = MainWindow.PopupAbove(600, 1040, 60);
        var up2 = MainWindow.PopupAbove(1000, 1040, 60);
        var up3 = MainWindow.PopupAbove(1033, 1040, 60);
        sb.AppendLine("    修3 翻转判据（锚点下沿/工作区底/所需高）：600,1040,60→朝上=" + up1
            + "；1000,1040,60→" + up2 + "；1033,1040,60→" + up3);
        Check(a, combo + " 修3 翻转判据是量出来的几何：空间够朝下、放不下朝上（含 8 DIP 余量），不是按行号猜\"最后一行\"",
            !up1 && up2 && up3);
        // ---------- 铁律：行高 36~37.6（RowHeight+底边线）——气泡/上色/提示都是浮层，行内零撑高 ----------
        var rows = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>()
            .Where(r => r.ActualHeight > 0).ToList();
        var hs = rows.Select(r => r.ActualHeight).ToList();
        var distinct = hs.Select(h => Math.Round(h, 2)).Distinct().ToList();
        var rowH = grid.RowHeight;
        sb.AppendLine("    铁律：RowHeight=" + rowH + "；实生成行 " + rows.Count
            + " 行，行高去重=[" + string.Join(",", distinct) + "]");
        // At least six rows must exist, all about one height, between RowHeight and RowHeight+1.6.
        Check(a, combo + " 铁律·行高锁死：六行行高只有一个值且落在 36~37.6"
            + "（＝RowHeight+底边线，与修整10 同口径；上色/提示/气泡都是浮层，行内零撑高元素）",
            rows.Count >= 6 && hs.All(h => Math.Abs(h - hs[0]) < 0.2)
            && hs[0] >= rowH && hs[0] <= rowH + 1.6);
        // Office 回填：打印进度回写真实页数后，页数列从两态升级成三态
        win.MergeOverrides(new List<RowVm> { vOffice });
        win.PrintProgressForTest(new PrintProgress { Stage = PrintStage.EngineWorking, FileName = vOffice.Name, Pages = RangeTotal });
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        var offTb = PagesTextOf(rootPanel, grid, vOffice);
        var offColor = offTb == null ? Colors.Black : SolidColorOr(offTb.Foreground, Colors.Black);
        sb.AppendLine("    修2 Office 回填：总页数 0→" + vOffice.PageTotal + "，页数列=\"" + vOffice.PagesText
            + "\"（" + HexRgb(offColor) + "）种类=" + vOffice.RangeState);
        Check(a, combo + " 修2 Office 行由打印回写总页数后，页数列从\"—\"（两态）升级成\""
            + CountText(1, RangeTotal) + "\"（三态·绿）",
            vOffice.PageTotal == RangeTotal && vOffice.PagesText == CountText(1, RangeTotal)
            && vOffice.RangeState == RangeMark.Ok
            && offColor.R == cOk.R && offColor.G == cOk.G && offColor.B == cOk.B);
        // ---------- 红字：无效页码范围 → 文字色走结构化种类（IsRangeInvalid）；
        //            红框只在"无效 + 聚焦"同时成立时加 ----------
        var bad = win.RangeBoxForTest(vRangeBad);
        var badColor = bad == null ? Colors.Black : SolidColorOr(bad.Foreground, Colors.Black);
        var okColor = rangeBox == null ? Colors.Black : SolidColorOr(rangeBox.Foreground, Colors.Black);
        // 无窗口环境里程序化聚焦可能拿不到焦点
        var focused = bad != null && bad.Focus();
        PumpToLoaded();
        var focBorder = bad == null ? new Thickness() : bad.BorderThickness;
        // Focusing the box can open its bubble, so it is closed again only when focus was actually
        // obtained.
        if (focused) MainWindow.CloseRangeBubble(bad); // 收掉测试气泡
        sb.AppendLine("    修4 红字：无效行 " + HexRgb(badColor) + "（期望 " + HexRgb(cFail)
            + "）、有效行 " + HexRgb(okColor) + "；尝试真实键盘焦点="
            + (focused ? "成功（聚焦红框实测 BorderThickness=" + focBorder.Top + "）" : "失败（无头窗口不合焦，红框改断样式结构）"));
        Check(a, combo + " 修4 聚焦红框（本次真机式焦点" + (focused ? "已拿到" : "拿不到，以下面那条样式结构断言为准")
            + "）：拿到时红框宽度为 1", !focused || focBorder.Top >= 1);
        // ---------- 红字可复位：无效变有效后回原色，再改回无效又红 ----------
        vRangeBad.RangeText = "3"; // 现在有效了
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        var fixedColor = bad == null ? Colors.Black : SolidColorOr(bad.Foreground, Colors.Black);
        vRangeBad.RangeText = "99"; // 改回无效
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        var backColor = bad == null ? Colors.Black : SolidColorOr(bad.Foreground, Colors.Black);
        // The "no longer red" test compares the red channel only, so any color whose red component
        // differs from the fail brush counts as reset.
        sb.AppendLine("    修4 复原：改成 \"3\" 后 " + HexRgb(fixedColor) + "（不再红＝"
            + (fixedColor.R != cFail.R) + "），改回 \"99\" 又红＝"
            + (backColor.R == cFail.R && backColor.G == cFail.G && backColor.B == cFail.B));
        Check(a, combo + " 修4 零有效页码→范围格文字红 " + HexRgb(cFail) + "，有效行不红",
            badColor.R == cFail.R && badColor.G == cFail.G && badColor.B == cFail.B
            && !(okColor.R == cFail.R));
        Check(a, combo + " 修4 改回有效页码即复原（不红），再改回无效又红（两态可来回）",
            fixedColor.R != cFail.R && backColor.R == cFail.R
            && backColor.G == cFail.G && backColor.B == cFail.B
            && vRangeBad.IsRangeInvalid);
        // 样式结构断言
        var boxStyle = App.Current.TryFindResource("CellBoxRange") as Style;
        var triggerDump = boxStyle == null ? "(取不到 CellBoxRange 样式)"
            : string.Join(" / ", boxStyle.Triggers.Cast<TriggerBase>().Select(t => t.ToString()));
        var redByStructure = boxStyle != null && boxStyle.Triggers.Cast<TriggerBase>()
            .OfType<DataTrigger>().Any(dt =>
                BindingIs(dt.Binding, nameof(RowVm.IsRangeInvalid)) && IsTrue(dt.Value)
                && dt.Setters.Cast<Setter>().Any(s => s.Property == Control.ForegroundProperty));
        var ringByStructure = boxStyle != null && boxStyle.Triggers.Cast<TriggerBase>()
            .OfType<MultiDataTrigger>().Any(mdt =>
                mdt.Conditions.Any(c => BindingIsSelf(c.Binding, "IsKeyboardFocused") && IsTrue(c.Value))
                && mdt.Setters.Cast<Setter>().Any(s => s.Property == Control.BorderThicknessProperty)
                && mdt.Setters.Cast<Setter>().Any(s => s.Property == Control.BorderBrushProperty));
        sb.AppendLine("    修4 样式结构（" + triggerDump + "）：红字触发器认 IsRangeInvalid="
            + redByStructure + "；\"无效+聚焦\"多条件触发器加 BorderThickness/BorderBrush=" + ringByStructure);
        Check(a, combo + " 修4 红字与聚焦红框都挂在结构化布尔上（不解析文案），且红框只在聚焦时加",
            redByStructure && ringByStructure);
        // ---------- 状态列：范围无效打完 → 黄字警告（走 CellTextStatus 样式、单行、截断不换行不撑高），
        //    不是静默绿勾 ----------
        win.MergeOverrides(new List<RowVm> { vRangeBad, vRangePart });
        win.PrintProgressForTest(new PrintProgress { Stage = PrintStage.EngineWorking, FileName = vRangeBad.Name, Pages = RangeTotal });
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        var statusCell = CellOf(rootPanel, vRangeBad, grid, Res("s.ColStatus"));
        // The status TextBlock is found by matching its text to the row's Status, so a missing or
        // mismatched cell gives null and fails the check.
        var statusTb = statusCell == null ? null
            : FindByType(statusCell, typeof(TextBlock)).Cast<TextBlock>()
                .FirstOrDefault(t => t.Text == vRangeBad.Status);
        var statusColor = statusTb == null ? Colors.Black : SolidColorOr(statusTb.Foreground, Colors.Black);
        var wantStatus = Tip("s.StatusRangeInvalidFmt", "12");
        sb.AppendLine("    修6 无效行：状态=\"" + vRangeBad.Status + "\" 种类=" + vRangeBad.StatusKind
            + " 前景=" + HexRgb(statusColor) + " 样式=" + StyleSource(statusTb)
            + " 文字宽/列宽=" + (statusTb == null ? 0 : statusTb.ActualWidth).ToString("0.#") + "/"
            + ColW(grid, Res("s.ColStatus")).ToString("0.#") + "（超宽靠截断，不折行）");
        // A passing status cell is yellow, uses CellTextStatus, does not wrap and trims with an
        // ellipsis, so long text is cut instead of growing the row.
        Check(a, combo + " 修6 范围无效打完→状态列\"" + wantStatus + "\"（黄、单行、走现有截断），不是静默绿勾",
            vRangeBad.StatusKind == RowStatusKind.RangeInvalid
            && vRangeBad.Status == wantStatus
            && statusColor.R == cWarn.R && statusColor.G == cWarn.G && statusColor.B == cWarn.B
            && statusTb != null && object.Equals(statusTb.Style, App.Current.TryFindResource("CellTextStatus"))
            && statusTb.TextWrapping == TextWrapping.NoWrap
            && statusTb.TextTrimming == TextTrimming.CharacterEllipsis);
        // 部分超出只告警、其余照打 → 状态仍是已完成，只在文件日志留一行
        win.PrintProgressForTest(new PrintProgress { Stage = PrintStage.EngineWorking, FileName = vRangePart.Name,
            Pages = RangeTotal });
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        // The log line to expect is the ignored-page message for one page, the 13 in "1-8,13".
        var ignoredLogLine = Tip("s.LogRangeIgnored", "1");
        var logTail = "";
        // Polls the recent log tail up to 24 times at 250 ms, about 6 s in total, because the line
        // may be written asynchronously. lg ends at the number of attempts used, or 24 if it never
        // appeared.
        int lg = 0;
        for (; lg < 24; lg++) // 最多等 6s
        {
            logTail = FileLogger.RecentLines(40);
            if (logTail.Contains(ignoredLogLine)) break;
            Thread.Sleep(250);
        }
        sb.AppendLine("    修6 部分超出行：状态=\"" + vRangePart.Status + "\" 种类=" + vRangePart.StatusKind
            + "（只 1 个页码越界，不算无效，不告警）；文件日志含\"" + ignoredLogLine + "\"＝"
            + logTail.Contains(ignoredLogLine) + "（回读尝试 " + lg + " 次；日志目录=" + FileLogger.LogDirectory
            + "；回读内容头=\"" + logTail.Replace("\n", " ").Substring(0, Math.Min(60, logTail.Length))
            + "\" 尾=\"" + logTail.Replace("\n", " ").Substring(Math.Max(0, logTail.Length - 70)) + "\"）");
        Check(a, combo + " 修6 部分忽略（1-8,13 打 1-8）不告警：状态列仍是已完成，只在文件日志补一行\"" + Tip("s.LogRangeIgnored", "1") + "\"",
            vRangePart.StatusKind == RowStatusKind.Done
            && vRangePart.Status == Res("s.StatusDoneRow")
            && logTail.Contains(Tip("s.LogRangeIgnored", "1")));
        // 铁律验证·警告上屏后的行高自检（截断不折行不撑高）
        var grewHs = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>()
            .Where(r => r.ActualHeight > 0).Select(r => r.ActualHeight).ToList();
        sb.AppendLine("    铁律（警告上屏后）：行高去重=[" + string.Join(",",
            grewHs.Select(h => Math.Round(h, 2)).Distinct()) + "]（RowHeight " + rowH + "）");
        Check(a, combo + " 铁律·黄警告上屏后逐行行高与上屏前一致（状态列单行截断，不折行不撑高）",
            grewHs.Count == hs.Count && !grewHs.Where((h, i) => Math.Abs(h - hs[i]) >= 0.2).Any());
        // 三位数页数：页数列退成短文且不被省略号截断，全称留在气泡/提示里
        var long1 = NewRangeRow(win, dir, "庚-厚册.pdf");
        long1.RangeText = "1-100";
        long1.SetTotalPages(120);
        win.UpdateLayoutForTest(DesignW, 820);
        PumpToLoaded();
        var longTb = PagesTextOf(rootPanel, grid, long1);
        var longNeed = TextNeedWidth(longTb, long1.PagesText);
        // longFull is the width of the full format with units. The check requires it to overflow
        // the cell, or the short and full formats to be identical, as in English. The displayed
        // short text must still fit.
        var longFull = TextNeedWidth(longTb,
            Res("s.RangeCountFmt").Replace("{0}", "100").Replace("{1}", "120"));
        sb.AppendLine("    修2 退档：总页数 120 → 页数列=\"" + long1.PagesText + "\"（需宽 " + longNeed.ToString("0.#")
            + " ≤ 实得 " + (longTb == null ? 0 : longTb.ActualWidth).ToString("0.#") + "；带单位要 "
            + longFull.ToString("0.#") + "，故退短文），提示=\"" + (long1.RangeHint ?? "").Replace("\n", "⏎") + "\"");
        Check(a, combo + " 修2 三位数页数时页数列自动退成短文\"" + CountText(100, 120)
            + "\"且不被省略号截断（全称在气泡/提示；英文两档同形，退档只对中文成立）",
            long1.PagesText == CountText(100, 120) && longTb != null
            && longNeed <= longTb.ActualWidth + 0.5
            && (longFull > longTb.ActualWidth
                || Res("s.RangeCountShortFmt") == Res("s.RangeCountFmt"))
            && long1.RangeHint.Contains("100") && long1.RangeHint.Contains("120"));
        // Cleanup failure is swallowed so an undeletable temp folder does not mask the check
        // results.
        try { Directory.Delete(dir, true); } catch { }
        return a;
    }
}
