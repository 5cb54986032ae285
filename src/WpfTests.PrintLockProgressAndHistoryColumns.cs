/*
 * Exercises three behaviours of the main window without showing it: the print-busy lock, the
 * progress count and time estimate, and the history page's column layout at the minimum window
 * size. Each check builds its own MainWindow and drives it only through the ...ForTest hooks.
 * Every failed expectation is recorded through Check into a list the method returns, and measured
 * values are appended to the shared StringBuilder for a human reader. The lock check depends on
 * call order: busy is switched on before probing, off before the restore checks, and on again
 * before FinishPrint, because each phase reads the state the previous call left. The history check
 * switches the app language and puts it back to Chinese before its final layout pass, and SetterOf
 * supports its style comparisons.
 */
global using System.Windows.Controls;
global using System.Windows.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        #region 打印中禁用清单（收口 SetControlsBusy）

        // ---------- 点名清单 + 整表行内交互 + 添加收口 + 设置页两处入口 + AllowDrop ----------
        static List<string> CheckPrintBusyLock(StringBuilder sb)
        {
            var problems = new List<string>();

            // A fresh GUID-named temporary folder keeps each run's sample files apart, and the N
            // format leaves the name free of hyphens and braces.
            var f = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5B-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(f);

            var main = new MainWindow();
            var grid = main.FindName("Grid") as DataGrid;
            var host = main.Content as FrameworkElement;
            // Two rows give the grid real cells, and rA is kept so its in-cell text box can be
            // found once the lock is on.
            var rA = NewRow(main, f, "锁定位甲.pdf");
            NewRow(main, f, "锁定位乙.pdf");
            // A layout pass at 1120×660 realises the visual tree, so the cell and header lookups
            // below have elements to find.
            main.UpdateLayoutForTest(1120, 660);

            // A missing name yields null. In the list scans below, such a name is simply skipped,
            // neither enabled nor disabled. The single BtnStop and BtnStart pattern checks fail on
            // null.
            FrameworkElement? ByName(string n) => main.FindName(n) as FrameworkElement;

            // --- 空闲态（Busy=false）= 主页正常态，不误伤 ---
            var idleOff = BusyToggledControlNames
                .Where(n => n != "BtnStop" && ByName(n) is { } e && !e.IsEnabled).ToList();
            // In the idle baseline, every listed control except BtnStop must be enabled. The list
            // must also hold exactly nine names, so adding or dropping an entry makes this check
            // fail until it is updated.
            Check(problems, $"修整19 空闲态清单控件全可用（异常项={string.Join(",", idleOff)}）",
                  idleOff.Count == 0 && BusyToggledControlNames.Length == 9);
            Check(problems, "修整19 空闲态「停止」不可用（打印中才放开）",
                  ByName("BtnStop") is { } stopIdle && !stopIdle.IsEnabled);

            // --- 打印中：点名 8 项 + 同类入口全部不可用 ---
            main.SetControlsBusyForTest(true);
            main.UpdateLayoutForTest(1120, 660);

            // Any listed control other than BtnStop that is still enabled while busy is a leak,
            // and the leaked names are put into the message.
            var busyOn = BusyToggledControlNames.Where(n => n != "BtnStop" && ByName(n) is { } e && e.IsEnabled).ToList();
            Check(problems, $"修整19 打印中点名+同类入口全部禁用（漏网={string.Join(",", busyOn)}）",
                  busyOn.Count == 0);
            Check(problems, "修整19 打印中「停止」保持可用",
                  ByName("BtnStop") is { } stopBusy && stopBusy.IsEnabled);
            Check(problems, "修整19 打印中主列表本体保持可用（V4.5-3 改口径：锁交互不锁滚动，见 V45一批按钮字色与锁定位移定位.txt）",
                  grid.IsEnabled);

            // Busy and Idle on the shared PrintLock instance are checked as a pair, so an instance
            // reporting both or neither fails.
            Check(problems, "修整19 打印中整表四类行内交互控件不可用（勾选项改为随 PrintLock 逐个锁）",
                  PrintLock.Instance.Busy && !PrintLock.Instance.Idle);
            // These helpers search the realised tree. A null result does not match { IsEnabled:
            // false }, so a control that was never generated counts as a failure.
            var tb = FindTextBoxInCell(host!, rA, grid);
            var edit = FindFirstEditButton(host!);
            var headCheck = FindHeaderCheck(host!);
            Check(problems, "修整19 行内输入框/参数按钮/表头全选在打印中确实不可用（IsEnabled 有效态）",
                  tb is { IsEnabled: false } && edit is { IsEnabled: false } && headCheck is { IsEnabled: false });
            Check(problems, "修整19 打印中拖拽入口关掉（AllowDrop=false）", main.AllowDrop == false);

            // --- 新任务收口：按钮/拖拽/Ctrl+V 三条路共用 AddFiles 这一道（“恰好一处挡住”）---
            var f2 = Path.Combine(f, "打印中新来的.pdf");
            // A real two-page PDF is used so that the later idle call, which must accept it, shows
            // the refusal came from the busy gate and not from the file.
            BuildSamplePdf(f2, 2);
            // AddFilesForTest is compared against the row total, so an unchanged total after the
            // call means the file was refused.
            var before = main.RowTotalForTest;
            Check(problems, "修整19 添加收口在打印中拒绝新文件（按钮/拖拽/Ctrl+V 三条路共用这一道）",
                  main.AddFilesForTest([f2]) == before);

            // --- 设置页两处入口：打印机下拉与打开打印机属性 ---
            var set = main.PageSettings;
            // If PageSettings is null, the ?. chain gives null and both settings-page checks fail
            // instead of throwing.
            var settingsPrinterBox = set?.FindName("PrinterBox2") as FrameworkElement;
            var openPrinterPropsButton = set?.FindName("BtnOpenPrinterProps") as FrameworkElement;
            Check(problems, "修整19 设置页 F15 两处入口同步禁用（打印机下拉/打开打印机属性）",
                  settingsPrinterBox is { IsEnabled: false } && openPrinterPropsButton is { IsEnabled: false });

            // --- 恢复态：Busy=false 后逐项回去 + 停止回灰 + 入口打开 ---
            main.SetControlsBusyForTest(false);
            main.UpdateLayoutForTest(1120, 660);

            // BtnStart is left out of this scan and checked on its own below, and BtnStop is
            // expected to return to disabled, the mirror of the busy phase.
            var idleAfter = BusyToggledControlNames
                .Where(n => n is not ("BtnStart" or "BtnStop") && ByName(n) is { } e && !e.IsEnabled).ToList();
            Check(problems, $"修整19 恢复态清单控件全可用（异常项={string.Join(",", idleAfter)}）",
                  idleAfter.Count == 0 && ByName("BtnStart") is { IsEnabled: true });
            Check(problems, "修整19 恢复态「停止」回到灰着（不是只把锁放开忘了关）",
                  ByName("BtnStop") is { IsEnabled: false });
            Check(problems, "修整19 恢复后拖拽入口打开", main.AllowDrop);
            Check(problems, "修整19 恢复后设置页两处入口可用",
                  settingsPrinterBox is { IsEnabled: true } && openPrinterPropsButton is { IsEnabled: true });
            // The same f2 refused while busy must now add exactly one row; a gate left shut would
            // keep the total at before.
            Check(problems, "修整19 恢复后添加收口照常放行（不是把入口焊死）",
                  main.AddFilesForTest([f2]) == before + 1);

            // --- 停止/异常语义：FinishPrint 是同一个出口；阅读可见反馈是否够由人判 ---
            main.SetControlsBusyForTest(true);
            // Busy is switched on again and ended through FinishPrint rather than SetControlsBusy,
            // with the first row's job left as Remaining to model a stopped or failed run.
            var rowsR = main.RowsForTest;
            main.FinishPrintForTest(new PrintRunResult { Ok = 0, Fail = 0, Remaining = [rowsR[0].Job] });
            main.UpdateLayoutForTest(1120, 660);
            // allBack collects controls still in their busy state, meaning BtnStop still enabled
            // or any other listed control still disabled; an empty list means FinishPrint undid
            // every lock.
            var allBack = BusyToggledControlNames
                .Where(n => n == "BtnStop"
                       ? ByName(n) is { IsEnabled: true }
                       : ByName(n) is { IsEnabled: false }).ToList();
            // PrintBusyForTest must also be false, so the flag and the controls are checked as
            // restored together.
            Check(problems, $"修整19 停止/异常收尾（FinishPrint 同一出口）后全部恢复（异常项={string.Join(",", allBack)}）",
                  allBack.Count == 0 && !main.PrintBusyForTest);

            sb.AppendLine($"打印中禁用清单（点名四项＋同类入口）：{string.Join("、", BusyToggledControlNames)}；"
                        + "另整表 IsEnabled=false 覆盖行内输入/勾选/表头全选/参数「修改」/重试，"
                        + "设置页 PrinterBox2+BtnOpenPrinterProps，窗口 AllowDrop，AddFiles 收口拒绝。");
            return problems;
        }
        #endregion

        #region 计数裁为“第 X / N 个” + “≈约 Y 秒”的口径可判定性

        /// <summary>
        /// Drives the progress line through SetProgressForTest, per-file timing samples and one
        /// failure event. It compares the text with resource templates and compares the failure
        /// segment's colour with the status brush.
        /// </summary>
        static List<string> CheckProgressCountAndEstimate(StringBuilder sb)
        {
            var problems = new List<string>();

            // Chinese is fixed here because the expected strings come from resources or are
            // hard-coded in Chinese, such as 预计剩余.
            App.ApplyLanguage(AppLanguage.ZhCN);

            var f = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5P-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(f);

            var main = new MainWindow();
            // Six rows give PrintProgressForTest a real row name to report as failed later.
            for (var i = 0; i < 6; i++) NewRow(main, f, $"进度甲{i + 1}.pdf");
            var rows = main.RowsForTest;
            main.UpdateLayoutForTest(1120, 660);

            // --- 计数文本的三种口径（裸计数，失败「结束判定」不在此文本中——再念同样结论又是一次误导）---
            main.SetProgressForTest(10, 0, 0);
            var cFresh = main.ProgressTextForTest;          // 分子 分母都 0 = 第一个文件还没出结果
            main.SetProgressForTest(10, 0, 3);
            var cMid = main.ProgressTextForTest;            // 仅模型：停止前已完成 3
            main.SetProgressForTest(10, 4, 3);              // 基线 4 + 模型 3
            var cResumed = main.ProgressTextForTest;
            sb.AppendLine($"计数文本：N=10 done=0 → \"{cFresh}\"；done=3 → \"{cMid}\"；基线4+本轮3 → \"{cResumed}\"");
            // The shown ordinal is the next file to finish, computed as baseline plus this round's
            // count plus one. Traced: 0+0+1=1, 0+3+1=4, 4+3+1=8, each out of N=10. Templates are
            // filled by Replace on {0} and {1}, not by string.Format.
            Check(problems, "修整20a 计数「第 X / N 个」分子含停止前已完成（基线4+本轮3 → 第 8 / 10）",
                  cFresh == Res("s.ProgCount").Replace("{0}", "1").Replace("{1}", "10")
               && cMid   == Res("s.ProgCount").Replace("{0}", "4").Replace("{1}", "10")
               && cResumed == Res("s.ProgCount").Replace("{0}", "8").Replace("{1}", "10"));

            // --- 预估：样本不足不显示，宁缺勿错（X/5 天型失真不能塞回）---
            const string eta = "≈";
            // cResumed was read before any sample was recorded, so it must lack the ≈ marker.
            Check(problems, "修整20b 样本不足（0/1 个）不显示预估", !cResumed.Contains(eta));
            main.AddFileSampleForTest(6);
            Check(problems, "修整20b 只有 1 个样本仍不显示预估", !main.ProgressTextForTest.Contains(eta));
            main.AddFileSampleForTest(7);
            // Two close samples (6 and 7) with 10−4−3=3 files left allow an estimate. Only the
            // presence of ≈ and 预计剩余 is checked, not the seconds shown.
            var cOk = main.ProgressTextForTest;
            sb.AppendLine($"样本[6,7] 剩余 3 → \"{cOk}\"");
            Check(problems, $"修整20b 样本 ≥2 且一致 → 显示预估（{cOk}）",
                  cOk.Contains(eta) && cOk.Contains("预计剩余"));

            // 差得开（方差过大）就不报——折中版 90→顶掉基线旧值会虚报 63 秒
            main.ResetFileSamplesForTest();
            // After the reset only 1 and 90 are held, and their spread must suppress the estimate
            // even though two samples exist.
            main.AddFileSampleForTest(1);
            main.AddFileSampleForTest(90);
            var cWild = main.ProgressTextForTest;
            sb.AppendLine($"样本[1,90]（方差过大）→ \"{cWild}\"");
            Check(problems, "修整20b 方差过大不显示预估（宁缺勿错）", !cWild.Contains(eta));

            // --- 失败数：有失败时追加「失败 Z」且用状态红（不能继承模型色）---
            main.ResetFileSamplesForTest();
            // Two equal samples of 5 restore the conditions for an estimate before the failure is
            // reported.
            main.AddFileSampleForTest(5); main.AddFileSampleForTest(5);
            // A Failed stage for the first row's name should raise the failure count to 1.
            main.PrintProgressForTest(new PrintProgress
            {
                Stage = PrintStage.Failed, FileName = rows[0].Name, Reason = "test"
            });
            var cFail = main.ProgressTextForTest;
            sb.AppendLine($"一条失败后 → \"{cFail}\" 失败段字色=" +
                (main.ProgressFailColorForTest is { } fc
                    ? $"#{fc.R:X2}{fc.G:X2}{fc.B:X2}" : "(未上色)"));
            // The text must contain s.ProgFail filled with 1. The segment's own colour must equal
            // StatusFailTextBrush as converted by SolidColorOr, with Black as the fallback; if no
            // colour was set, the pattern fails.
            Check(problems, "修整20a 失败数>0 追加「失败 Z」且用状态红（Run 自身上色，非继承）",
                  cFail.Contains(Res("s.ProgFail").Replace("{0}", "1"))
                  && main.ProgressFailColorForTest is { } fc2
                  && fc2 == SolidColorOr((System.Windows.Media.Brush)System.Windows.Application.Current.TryFindResource("StatusFailTextBrush"),
                                         System.Windows.Media.Colors.Black));

            // 一轮刷新后 N 归零：计数文本与预估一并清空
            main.SetProgressForTest(0, 0, 0);
            // An N of zero ends the round, and the whole text, estimate included, must then be
            // null or empty.
            Check(problems, "修整20 一轮结束（N 归零）计数文本清空", string.IsNullOrEmpty(main.ProgressTextForTest));
            return problems;
        }
        #endregion

        #region 历史页范围勾选已在位 + 最小窗口（960×660）收口

        /// <summary>
        /// Lays out the history page at 960×660 and checks the column-width arithmetic, which cell
        /// styles carry tooltips, tooltip timing against the main page, header fit in Chinese and
        /// English, and horizontal scrolling with a long list.
        /// </summary>
        static List<string> CheckHistoryColumnsAtMinWidth(StringBuilder sb)
        {
            var problems = new List<string>();

            App.ApplyLanguage(AppLanguage.ZhCN);
            var main = new MainWindow();
            main.ShowPanelForTest("history");
            main.UpdateLayoutForTest(960, 660);   // 最小窗原像 960×660
            var host = main.Content as FrameworkElement;
            var h = FindByType(host!, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            var grid = h?.FindName("Grid") as DataGrid;
            // Every later step needs the history grid, so its absence is reported as a single
            // problem and the method returns early.
            if (grid is null) { problems.Add("修整21 最小窗 960 里取不到历史页表格"); return problems; }

            var cols = grid.Columns.Cast<DataGridColumn>().ToList();

            // --- ① 静态证明：固定列全钉 + 文件名保底 → 最坏内层可视走完后仍 ≤ 列宽 ---
            // 这一条不依赖渲染器，这里钉死算式，免得以后有人把某一列改回弹性后溢出回归。
            var fixedSum = cols.Where(c => !c.Width.IsStar).Sum(c => c.ActualWidth);
            const double budget = 694.4;
            var tipStyle = System.Windows.Application.Current?.TryFindResource("CellTextTip") as Style;
            var plainStyle = System.Windows.Application.Current?.TryFindResource("CellText") as Style;
            sb.AppendLine($"— 历史页列宽：列数={cols.Count} 固定列合计={fixedSum:0.#}"
                        + $" 文件名保底={h!.ColName.MinWidth:0.#} → 最坏合计 {fixedSum + h.ColName.MinWidth:0.#}（预算 {budget}）");
            sb.AppendLine("    各列：" + string.Join(" | ", cols.Select(c =>
                $"【{ColumnHeaderOrTypeName(c)}】{(c.Width.IsStar ? "★" : $"{c.Width.Value:0.#}")}")));
            // The check passes only when fixed widths plus the floor stay within budget. For
            // example, a floor of 120 leaves 574.4 for all fixed columns.
            Check(problems, $"修整21a 历史页固定列合计 + 文件名保底 ≤ 960 档内层可视（{fixedSum + h.ColName.MinWidth:0.#} ≤ {budget}）",
                  fixedSum + h.ColName.MinWidth <= budget);

            // --- 气泡只挂在“会截断”的列上（数字列挂气泡是反效果）---
            Check(problems, "修整21a 挂气泡的五列都是 DataGridTextColumn（数字列走 CellText）",
                  cols.All(c => c is DataGridTextColumn));
            // Styles are compared by reference, so a column carrying a copy or derivative of
            // CellTextTip does not count as tipped.
            var tipped = cols.Where(c => c.CellStyle == tipStyle).ToList();
            Check(problems, $"修整21b 会截断的文本列五列都挂 CellTextTip（实挂 {tipped.Count}）",
                  tipped.Count >= 5);   // 时间 / 文件名 / 打印机 / 结果 / 附言
            // A text column with neither shared style is a third case that must not occur, and at
            // least two columns must use the plain CellText.
            var unstyled = cols.Where(c => c is DataGridTextColumn && c.CellStyle != tipStyle && c.CellStyle != plainStyle).ToList();
            Check(problems, "修整21b 数字列（页数/份数）仍走 CellText 不加气泡",
                  cols.Count(c => c.CellStyle == plainStyle) >= 2 && unstyled.Count == 0);

            // --- 样式恒等：CellTextTip = 主页 CellTextName 的副本 + Text 绑定 ---
            var anyTip = tipped.FirstOrDefault();
            if (anyTip is not null)
            {
                // A throwaway TextBlock with tipStyle applied exposes the effective ToolTipService
                // values, including any the style leaves at their defaults.
                var tb = new TextBlock { Style = tipStyle };
                sb.AppendLine($"    气泡参数：延迟={ToolTipService.GetInitialShowDelay(tb)} 位置={ToolTipService.GetPlacement(tb)}"
                            + $" 下压={ToolTipService.GetVerticalOffset(tb)} Between={ToolTipService.GetBetweenShowDelay(tb)}");
                Check(problems, "修整21b 气泡口径与主页 CellTextName 一致（1 秒 / Right + 下压 14 / Between 0）",
                      ToolTipService.GetInitialShowDelay(tb) is 1000
                      && ToolTipService.GetPlacement(tb) is PlacementMode.Right
                      && ToolTipService.GetVerticalOffset(tb) == 14
                      && ToolTipService.GetBetweenShowDelay(tb) == 0);
                Check(problems, "修整21b 气泡内容绑自身 Text（一份样式管所有列）",
                      tipStyle!.Setters.Cast<Setter>()
                          .Any(s => Equals(s.Property, TextBlock.ToolTipProperty)
                                 && s.Value is System.Windows.Data.Binding b
                                 && b.RelativeSource?.Mode == System.Windows.Data.RelativeSourceMode.Self));

                // 主页 CellTextName 那一份仍在、参数仍是原值——本任务“不碰主页”的证据
                var nameStyle = System.Windows.Application.Current?.TryFindResource("CellTextName") as Style;
                var nameTip = nameStyle?.Setters.Cast<Setter>()
                    .FirstOrDefault(s => Equals(s.Property, TextBlock.ToolTipProperty))?.Value as System.Windows.Data.Binding;
                // Setter values of four ToolTipService properties are compared between the two
                // styles. A property absent from both compares null with null and counts as equal,
                // and differing property names go into the message.
                var diffR = new[]
                {
                    ToolTipService.InitialShowDelayProperty, ToolTipService.BetweenShowDelayProperty,
                    ToolTipService.PlacementProperty, ToolTipService.VerticalOffsetProperty,
                }.Where(p => !Equals(SetterOf(tipStyle, p)?.Value, SetterOf(nameStyle, p)?.Value))
                 .Select(p => p.Name).ToList();
                // The main-page tooltip must still bind to the Name path.
                Check(problems, $"修整21b 主页 CellTextName 气泡在位，历史页气泡参数与主页逐项同值（主页 ToolTip 绑定="
                              + $"{nameTip?.Path.Path ?? "无"}，不同项={string.Join("，", diffR)}）",
                      nameTip?.Path.Path == "Name" && diffR.Count == 0);
            }

            // --- ② 实测：时间列 134 现在够不够显示 yyyy-MM-dd HH:mm ---
            var timeCol = cols.FirstOrDefault(c => c.Width.Value == 134);
            // Text is measured non-bold, as body cells render it, unlike the bold header
            // measurements further down.
            var tw = timeCol is not null ? MeasureTextWidth(grid, "2026-09-23 12:34", false) : -1;
            const double cellPad = 6 * 2;   // 属性面板实量 DataGridCell Padding = "6"
            sb.AppendLine($"    时间列实测文本宽（{(tw < 0 ? "列宽不是 134" : "2026-09-23 12:34")}）={tw:0.#}"
                        + $" + 单元格内边距 {cellPad} = {tw + cellPad:0.#} ≤ 134 ?");
            // Text width plus 12 must fit 134, so the measured text may be at most 122 wide.
            Check(problems, $"修整21a 时间列 134 够显 yyyy-MM-dd HH:mm（文本 {tw:0.#}+内边距 {cellPad} ≤ 134）",
                  tw > 0 && tw + cellPad <= 134);

            // --- ② 实测：最小窗口下加粗表头字号不折行、箭头/漏斗不被裁 ---
            // 各列表头"容纳所需宽"的最大值——列头左右 DataGridHeaderBorder 各留 Padding 16，
            // 再留 ~12 给 ⇅ 排序箭头；有范围勾选漏斗的还得留 30。
            var maxNeed = -1.0; var hungry = "";
            foreach (var c in cols.Where(c => c is not DataGridTemplateColumn))   // 执行/查看有自造表头
            {
                var title = ColumnHeaderTitle(c);
                // Headers showing the placeholder or an empty title are skipped, so they can never
                // become the hungriest column.
                if (title == "(表头未实例化)" || title.Length == 0) continue;
                // For example, a 60-wide bold title needs 60+16+12=88, or 118 when its StackPanel
                // header holds a Button.
                var need = MeasureTextWidth(grid, title, bold: true) + 16 + 12;
                if (c.Header is StackPanel p && p.Children.OfType<System.Windows.Controls.Button>().Any()) need += 30;
                if (need > maxNeed) { maxNeed = need; hungry = $"{title}={c.Width.Value:0.#}"; }
            }
            // maxNeed and hungry go only into the report; no check depends on them.
            sb.AppendLine($"    列头最吃紧的一列（加粗文本 + 列头内边距 16 + ⇅ 约 12，打印机列另算漏斗 30）：{hungry} 需 {maxNeed:0.#}");
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                // Switching language and relaying out at 960×660 re-renders the headers in that
                // language before they are scanned.
                App.ApplyLanguage(lang);
                main.UpdateLayoutForTest(960, 660);
                // Any bold TextBlock in the grid that allows wrapping counts. Only the first four
                // texts are kept for the message, but any one of them fails the check.
                var wrapped = FindByType(grid, typeof(TextBlock)).Cast<TextBlock>()
                    .Where(t => t.FontWeight == System.Windows.FontWeights.Bold && t.TextWrapping != TextWrapping.NoWrap)
                    .Take(4).Select(t => t.Text).ToList();
                Check(problems, $"修整21a {(lang == AppLanguage.ZhCN ? "中文" : "英文")}列头压窄后仍单行（折行项={string.Join("，", wrapped)}）",
                      wrapped.Count == 0);

                // 每个列头层实测容纳量（Border.Padding「16」= 左右各 16；DataGridColumnHeader 自身 Padding=0）。
                // 固定列头 = StackPanel{TextBlock + ⇅(+ ▽)}——必须按 Sum，
                // 按 Max 比会漏判「只比容量多出那几像素」的列。
                var hdrs = FindDerived(grid, typeof(DataGridColumnHeader)).Cast<DataGridColumnHeader>()
                    .Where(x => x.Column is not DataGridTemplateColumn).ToList();
                var overflow = new List<string>();
                foreach (var hdr in hdrs)
                {
                    // Only headers whose content is a StackPanel are measured; other headers are
                    // skipped and cannot add to the overflow list.
                    if (hdr.Content is not StackPanel pnl) continue;
                    var label = pnl.Children.OfType<TextBlock>().FirstOrDefault();
                    var childW = pnl.Children.OfType<FrameworkElement>().Sum(c => c.ActualWidth);
                    // With a 100-wide header the space is 84, so children totalling 84.4 pass
                    // under the 0.5 tolerance and 84.6 fail.
                    if (label is not null && childW > hdr.ActualWidth - 16 + 0.5)
                        overflow.Add($"\"{label.Text}\"需{childW:0.#}/有{hdr.ActualWidth - 16:0.#}");
                }
                // At least seven measured headers are required, so a grid that generated too few
                // headers cannot pass on an empty overflow list.
                Check(problems, $"修整21a {(lang == AppLanguage.ZhCN ? "中文" : "英文")}列头（含 ⇅ 与漏斗）在 960 档不被裁"
                              + $"（被裁项={string.Join("，", overflow)}，量得列头 {hdrs.Count} 个）",
                      hdrs.Count >= 7 && overflow.Count == 0);
            }

            const double C_WinWidth = 960, C_WinHeight = 660;
            // The language loop ends on English, so Chinese is restored before seeding rows and
            // taking the final measurements.
            App.ApplyLanguage(AppLanguage.ZhCN);
            // The returned count is what the page actually loaded, and it is reported next to the
            // number of visible generated rows.
            var loadedN = h.SeedRowsForTest(40);
            main.UpdateLayoutForTest(C_WinWidth, C_WinHeight);
            h.RequestStarFill();                    // 把列宽摆到星号列可用值上——否则下次刷新才触发
            // Layout is repeated after RequestStarFill and again after PumpToLoaded, so the
            // readings below come after both.
            main.UpdateLayoutForTest(C_WinWidth, C_WinHeight);
            PumpToLoaded();
            main.UpdateLayoutForTest(C_WinWidth, C_WinHeight);
            var rowN = FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.Visibility == Visibility.Visible);
            var sv = FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>().OrderByDescending(s => s.ActualHeight).FirstOrDefault();
            // The helper returns the horizontal overflow, and through out parameters it also gives
            // the column total and inner visible width shown in the message.
            var fill = HorizontalScrollableWidth(grid, out var sum, out var avail);
            sb.AppendLine($"— 历史页布局实测（灌 {loadedN} 行 / 已生成行 {rowN}，纵向滚动条="
                        + $"{(sv is not null && sv.ScrollableHeight > 0.5 ? "占位" : "未占位")}）：列合计 {sum:0.#}"
                        + $" / 内层可视 {avail:0.#} → ScrollableWidth={fill:0.#}；文件名列实得 {h.ColName.ActualWidth:0.#}");
            // Up to half a pixel of horizontal overflow is tolerated as rounding; anything more
            // means the columns scroll.
            Check(problems, $"修整21a 历史页最小窗 960 + 长列表实测不滚（ScrollableWidth={fill:0.#}，内层可视 {avail:0.#}）",
                  fill <= 0.5);
            // 119.5 allows half a pixel below the 120 floor.
            Check(problems, $"修整21a 文件名星号列实得宽度 ≥ 保底 120（实得 {h.ColName.ActualWidth:0.#}）",
                  h.ColName.ActualWidth >= 119.5);

            return problems;
        }
        #endregion

        /// <summary>
        /// Returns the first Setter in s for property p, or null when s is null or sets no such
        /// property; it is used to compare tooltip settings between the two styles.
        /// </summary>
        static Setter? SetterOf(Style? s, DependencyProperty p) =>
            s?.Setters.Cast<Setter>().FirstOrDefault(x => Equals(x.Property, p));
    }
}
