/*
 * Self-checks for the print-range feedback UI and the window close-behavior preference.
 * RangeFeedbackUi runs the range checks in a fixed order and writes every detail line to a log. It
 * returns a single pass text or a list of failures. RangeFeedbackRender builds six sample rows in
 * each theme and in English, saves screenshots and close-ups, and returns a nonzero code if any
 * step fails. CloseBehaviorChoices drives each close mode through CloseOnceAndReport and restores
 * the settings file, shutdown mode and prompt override afterwards. Theme and language are global
 * state set through App, so each block sets the ones it needs before it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;

// ============================================================================
// 打印范围反馈 UI 自检与出图
//   ParseRange 全角归一化（BatchPrinter）；打印计划前提核对；
//   页数列三态（绿「X/N 页」/ 黄「M/N 页」/ 红「范围未生效」）；
//   范围行解析结论气泡（Popup）；无效行标红；
//   页数格与范围格悬停同一份结论；
//   无效页码行的状态列短警告。
// ============================================================================

namespace BatchPrintCN
{
    public static partial class WpfTests
    {

        // =================== 资源键齐备＋措辞护栏（中英双语各跑一遍） ===================

        private static List<string> RangeFeedbackResourceKeys(StringBuilder sb)
        {
            // The caller counts every entry added here as a failure, so an empty list means every
            // check passed.
            var f = new List<string>();
            // The thirteen keys added for range feedback. Each one must resolve in both languages.
            string[] keys = { "s.RangeCountFmt", "s.RangeCountShortFmt", "s.RangeBadShort",
                              "s.RangeTipOkFmt", "s.RangeTipPartialFmt", "s.RangeTipBadFmt",
                              "s.RangeTipUnknownOkFmt", "s.RangeTipUnknownBad", "s.RangeTipEmptyFmt",
                              "s.RangeTipEmptyUnknown", "s.RangeTipFullWidth",
                              "s.StatusRangeInvalidFmt", "s.LogRangeIgnored" };
            // Both runs share the same key list. Only the language switch between them changes
            // what Res and Tip return.
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyLanguage(lang);
                var lt = lang == AppLanguage.EnUS ? "英文" : "中文";
                // A key counts as missing when Res returns empty or hands the key name back
                // unchanged.
                var miss = keys.Where(k => string.IsNullOrEmpty(Res(k)) || Res(k) == k).ToList();
                // 逐键查：资源串里不能出现 {3} 或 {{ 这类越界占位符
                var bad = keys.Where(k => Res(k).Contains("{3}") || Res(k).Contains("{{")).ToList();
                // 样例：行级告警文案
                string warn = Tip("s.StatusRangeInvalidFmt", "12");
                // 页数列短文
                string pageShort = CountText(8, RangeTotal);
                // 中文档含汉字、英文档不含
                bool hasZh = warn.Any(ch => ch >= '一' && ch <= '鿿');
                // The log line names each missing or faulty key, or prints 0 when there are none.
                sb.AppendLine($"— {lt}：新增 {keys.Length} 枚，缺={(miss.Count == 0 ? "0" : string.Join(",", miss))}；越界占位符={(bad.Count == 0 ? "0" : string.Join(",", bad))}；警告样例行=\"{warn}\"；页数列短文=\"{pageShort}\"");
                // The sample warning is built with "12", so the check needs that number in the
                // text and no raw {0} left in it. That proves the placeholder was filled.
                Check(f, $"{lt} 修2~修6 新增资源键齐备（{keys.Length} 枚中英一一对应），样例行无 {{3}} 之类越界占位符残留",
                    miss.Count == 0 && bad.Count == 0 && warn.Contains("12") && !warn.Contains("{0}"));
                // A CJK character check (U+4E00 to U+9FFF) is the only signal used. In the Chinese
                // run both texts must contain one and in the English run neither may.
                Check(f, $"{lt} 警告文案与页数列短文随语言切换（中文含汉字 / 英文不含）",
                    hasZh == (lang == AppLanguage.ZhCN) && pageShort.Any(ch => ch >= '一' && ch <= '鿿') == (lang == AppLanguage.ZhCN));
            }
            // The loop ends on English, so Chinese is restored for whatever runs next.
            App.ApplyLanguage(AppLanguage.ZhCN);
            return f;
        }

        // =================== 打印页：六行呈现 ===================

        /// <summary>播下六行（绿/黄/红/空水印/全角/Office），返回主窗口。</summary>
        private static MainWindow SeedRangeRows(string dir, out RowVm rOk, out RowVm rPart, out RowVm rBad, out RowVm rNone, out RowVm rFull, out RowVm rOff)
        {
            // Each call builds a new window, so rows from one seeding never leak into another.
            var win = new MainWindow();
            rOk = NewRangeRow(win, dir, "甲-有效.pdf"); rOk.RangeText = "1";                     // 绿 1/12 页
            rPart = NewRangeRow(win, dir, "乙-部分超出.pdf"); rPart.RangeText = "1-8,13";        // 黄 8/12 页
            rBad = NewRangeRow(win, dir, "丙-无效.pdf"); rBad.RangeText = "99";                   // 红 范围未生效
            rNone = NewRangeRow(win, dir, "丁-未填.pdf");                                       // 空白，无标记
            rFull = NewRangeRow(win, dir, "戊-全角.pdf"); rFull.RangeText = "３－５";            // 全角自动兼容 → 绿 3/12 页
            rOff = NewOfficeRow(win, dir, "己-待转换.docx"); rOff.RangeText = "3";                // Office 行 → 页数未知
            // Layout runs once, the dispatcher is pumped to Loaded, and layout runs again. The
            // second pass measures the grid after the Loaded work has run.
            win.UpdateLayoutForTest(1120, 700); PumpToLoaded();
            win.UpdateLayoutForTest(1120, 700);
            return win;
        }

        /// <summary>已渲染行高去重（Math.Round(ActualHeight,2) 剩一个值 = 等高）。</summary>
        private static string RowHeightsNote(DataGrid grid)
        {
            // Only rows with a nonzero ActualHeight count, so virtualized rows that were never
            // laid out cannot add a false 0 height.
            var rows = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).ToList();
            // Heights are rounded to two decimals before Distinct. For example, 36.8 and 36.800001
            // merge, and equal rows leave exactly one value.
            var heights = rows.Select(r => Math.Round(r.ActualHeight, 2)).Distinct().ToList();
            return $"实生成 {rows.Count} 行，行高去重=[{string.Join(",", heights)}]，RowHeight={grid.RowHeight}";
        }

        // 出图取证并写日志；返回非零表示有失败
        internal static int RangeFeedbackRender(string log)
        {
            // sb gathers the whole evidence log. rc is OR-ed with every render result, so a single
            // failing step leaves it nonzero.
            var sb = new StringBuilder();
            // 0 means every image and close-up was produced.
            int rc = 0;
            try
            {
                // ---- ① 打印页六行：浅色 + 深色 ----
                foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(theme); App.ApplyLanguage(AppLanguage.ZhCN);
                    string tag = theme == AppTheme.Dark ? "深色" : "浅色";
                    // A Guid in "N" format gives each theme its own empty temp folder for the
                    // seeded files.
                    var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BatchPrintCNV49RPng-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    var win = SeedRangeRows(dir, out var rOk, out var rPart, out var rBad, out var rNone, out var rFull, out var rOff);
                    var g1 = win.FindName("Grid") as DataGrid;
                    // RenderWindow's result is OR-ed in, so a failure in the light pass is kept
                    // even if the dark pass succeeds.
                    rc |= RenderWindow($"V49范围反馈{tag}自检.txt", $"V49范围反馈-打印页-{tag}.png", win, 1120, 700);
                    // Logs the page-count text of all six rows and the row-height summary for this
                    // theme.
                    sb.AppendLine($"—{tag}：打印页六行（绿{rOk.PagesText} / 黄{rPart.PagesText} / 红{rBad.PagesText} / 空水印{rNone.PagesText} / 全角{rFull.PagesText} / Office{rOff.PagesText}）" + RowHeightsNote(g1));
                    // Cleanup errors are swallowed so a locked temp file cannot fail the render.
                    try { Directory.Delete(dir, true); } catch { }
                }
                // ---- ② 英文档打印页（核对页数列短文）----
                App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.EnUS);
                var dirE = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BatchPrintCNV49RPe-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dirE);
                // Only the partial and invalid rows are needed to log the English short texts, so
                // the other out values are discarded.
                var winE = SeedRangeRows(dirE, out _, out var rEPart, out var rEBad, out _, out _, out _);
                var g2 = winE.FindName("Grid") as DataGrid;
                rc |= RenderWindow("V49范围反馈英文自检.txt", "V49范围反馈-打印页-浅色-英文.png", winE, 1120, 700);
                sb.AppendLine($"—英文：页数列短文=\"{rEPart.PagesText}\"/\"{rEBad.PagesText}\" " + RowHeightsNote(g2));
                try { Directory.Delete(dirE, true); } catch { }

                // ---- ③ 气泡浮层特写（全角行范围框的气泡）----
                App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
                var dirB = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BatchPrintCNV49RB-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dirB);
                var winB = SeedRangeRows(dirB, out _, out var rBPart, out var rB3, out _, out var rBFull, out _);
                var g3 = winB.FindName("Grid") as DataGrid;
                // The window content is the root searched when locating cells for the close-ups.
                var chrome = winB.Content as FrameworkElement;
                // The bubble is taken from the full-width row's range box, so its text should
                // carry the full-width note.
                var pop = MainWindow.RangeBubbleOf(winB.RangeBoxForTest(rBFull));
                var child = pop?.Child as Border;
                // Without the bubble's Border there is nothing to photograph, so the step is
                // logged as failed and rc is marked.
                if (child == null)
                {
                    sb.AppendLine("— 气泡特写：取不到 Popup 内容（失败）");
                    rc |= 1;
                }
                else
                {
                    // The bubble is laid out by hand here rather than shown as a popup, so Measure
                    // and Arrange are called directly.
                    child.Measure(new Size(360, 200));
                    var sz = child.DesiredSize;
                    // Width is at least 260 and height at least 1. For example, a desired size of
                    // 180×40 is arranged as 260×40.
                    child.Arrange(new Rect(0, 0, Math.Max(260, sz.Width), Math.Max(1, sz.Height)));
                    child.UpdateLayout(); PumpToLoaded();
                    // Newlines in the bubble text become ⏎ so the log entry stays on one line.
                    sb.AppendLine($"— 聚焦气泡特写（{(child.Child as TextBlock).Text.Replace("\n", "⏎")}）：{SnapFlat(child, "V49范围气泡特写-浅色.png", 240)}；表格此时{RowHeightsNote(g3)}");
                }
                // ---- ④ 页数单元格 + 范围单元格无效标红特写（同根）----
                var cellsRed = new[]
                {
                    CellOf(chrome, rB3, g3, Res("s.ColPages")),
                    CellOf(chrome, rB3, g3, Res("s.ColRange"))
                };
                // Shows both the pages cell and the range cell of the invalid row in one image,
                // with the row's texts in the log.
                sb.AppendLine($"— 无效红字特写（行=\"{rB3.PagesText}\" 范围=\"{rB3.RangeText}\"）：" +
                              SnapFlatGroup(g3, cellsRed, "V49范围无效红字特写-浅色.png", 288));

                // ---- ⑤ 打印后状态列黄警告 ----
                winB.MergeOverrides(new List<RowVm> { rB3, rBPart });
                winB.PrintProgressForTest(new PrintProgress { Stage = PrintStage.Printing, FileName = rB3.Name, Pages = RangeTotal });
                winB.PrintProgressForTest(new PrintProgress { Stage = PrintStage.Printing, FileName = rBPart.Name, Pages = RangeTotal });
                // Layout runs again so the status text set by the progress events is on screen
                // before the cells are taken.
                winB.UpdateLayoutForTest(1120, 700); PumpToLoaded();
                var cellsSt = new[]
                {
                    CellOf(chrome, rB3, g3, Res("s.ColPages")),
                    CellOf(chrome, rB3, g3, Res("s.ColStatus"))
                };
                // Records the invalid row's status text and kind, next to the partial row's
                // status, and the row heights after the warning appears.
                sb.AppendLine($"— 打印后状态列（\"{rB3.Status}\" 种类={rB3.StatusKind}；部分超出行={rBPart.Status} 不告警）：" +
                              SnapFlatGroup(g3, cellsSt, "V49范围无效状态列-浅色.png", 288) +
                              $"；警告上屏后{RowHeightsNote(g3)}");
                // The temp folder is removed last, after every close-up from this window is done.
                try { Directory.Delete(dirB, true); } catch { }
            }
            catch (Exception ex) { sb.AppendLine("探针异常：" + ex); rc |= 1; }
            // The text is read here so the verdict below can search it for failure words.
            string text = sb.ToString();
            // The verdict is derived from rc and the log text. A nonzero rc, or any "失败" or
            // "未渲染" written above, switches it to the "check line by line" wording.
            text += "\r\n说明：V4.9 版本内修整（40 号·打印范围反馈优化·固定行高版）取证——打印页浅/深各一张（六行等高目检：绿 1/12 页 / 黄 8/12 页 / 红 未生效 / 空水印 / 全角 / Office 页数未知）、聚焦气泡特写一张（浮层，含\"已自动兼容全角输入\"注记）、无效红字特写一张（页数格＋范围格）、打印后状态列黄警告一张（部分超出不告警，只在文件日志补一行）、英文打印页一张（核对 60 DIP 列宽里的短文）。行高口径沿用修整10：RowHeight 36 + 底边线（本机 125% 实测 36.8），判「六行等高、不随内容长」——行内零撑高元素，详情一律走气泡与提示两个浮层。自检全程离线，不打网络、不真打印。"
                   + (rc != 0 || text.Contains("失败") || text.Contains("未渲染") ? " 判定：以自检行与逐条数字为准（本段含失败/未渲染字样）" : " 判定：出图完整");
            // UTF8Encoding(true) writes a byte-order mark. A failed write is ignored and the
            // return code is left unchanged.
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true)); } catch { }
            return rc;
        }

        // 范围反馈 UI 自检：逐条核对并写定位日志
        internal static string RangeFeedbackUi()
        {
            // sb holds the detailed log written at the end, and f holds failure messages from
            // every sub-check.
            var sb = new StringBuilder();
            var f = new List<string>();
            try
            {
                // Starts from light Chinese so the parsing and plan checks see the default
                // resources.
                App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
                // ---- ParseRange 全角归一化 ----
                sb.AppendLine("======== V4.9 修整·修1 页码范围解析全角归一化（PrintCore.ParseRange） ========");
                // Parsing is checked first, then the unchanged print-plan behavior. The UI rows
                // build on both.
                f.AddRange(FullWidthRangeParsing(sb));
                // ---- 前提：打印计划行为零改动核对 ----
                sb.AppendLine("======== V4.9 修整·修6 前提核对：打印计划（PrintPlan）行为零改动 ========");
                f.AddRange(EmptyRangeFallsBackToAllPages(sb));
                // ---- 呈现：真实列表行（浅/深/英文）----
                sb.AppendLine("======== V4.9 修整·修2/3/4/5/6 呈现层（真实列表行 + 可视树实取；浅/深/英文三遍） ========");
                // The same row checks run three times: light Chinese, dark Chinese and light
                // English.
                f.AddRange(RangeFeedbackRows(AppTheme.Light, AppLanguage.ZhCN, sb));
                f.AddRange(RangeFeedbackRows(AppTheme.Dark, AppLanguage.ZhCN, sb));
                f.AddRange(RangeFeedbackRows(AppTheme.Light, AppLanguage.EnUS, sb));
                // ---- 中英资源键（新增 13 枚）----
                sb.AppendLine("======== 中英资源键（新增 13 枚） ========");
                // The key check switches languages itself and ends on Chinese.
                f.AddRange(RangeFeedbackResourceKeys(sb));
                // Theme and language are reset here because RangeFeedbackRows switched to dark and English
                // along the way.
                App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
            }
            catch (Exception ex) { sb.AppendLine(ex.ToString()); f.Add($"探针异常 {ex.Message}"); }
            // The log is written even when an exception was caught, so it holds the partial trace.
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49范围反馈定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
            // An empty failure list returns the fixed pass summary. Otherwise the failures are
            // joined with "；" after a failure prefix.
            return f.Count == 0
                ? "通过（修1 全角\"１\"/\"３－５\"/全半角混排各一条实测、超范围仍静默忽略、荒谬区间有护栏；修6 前提＝PageSequence 空集回退打全部行为原样保留；修2 页数列三态（绿 1/12 页·黄 8/12 页·红 未生效）浅/深/英文三遍取可视树真实前景逐一对色且黄字三档底色对比度 ≥4.5、逐键打字两次通知两次、Office 行打印回写总页数后从两态升到 X/N、三位数页数退成短文且文案需宽≤单元格实得（列宽实测留证）；修3 气泡锚定输入框/不收焦点/默认收起、聚焦与失焦向同一 Popup 发开收请求（落点 Bottom+2 与 Top−2 实取、朝上判据纯几何三例；无头窗口没有 PresentationSource 故浮层不落地，可见性由渲染特写与真机复验覆盖）；修4 无效标红改回即复原，红字与聚焦红框只认结构化布尔（触发器清单原样落日志）；修5 页数格与范围格悬停＝同一份结论、延迟 1 秒；修6 无效行状态列黄警告单行截断、部分超出不告警只进文件日志；铁律＝六行行高去重后只剩一个值 36.8（＝RowHeight 36 + 底边线，与修整10 同口径）且黄警告上屏后逐行不变；新增中英键 13 枚齐备（含三位数页数的短文退档键）；逐条数字见 V49范围反馈定位.txt）"
                : "失败：" + string.Join("；", f);
        }

        // =================== 关闭行为偏好 + 确认窗 ===================

        /// <summary>新建主窗口走一遍关闭，回报是否真关闭、是否隐藏、托盘图标是否在位。</summary>
        private static bool CloseOnceAndReport(out WindowState state, out bool hidden, out bool tray)
        {
            // A new window is made on each call, so every mode is tested from a fresh window.
            var win = new MainWindow();
            // closed becomes true only if the Closed event fires. A close that is cancelled or
            // turned into hiding leaves it false.
            bool closed = false;
            win.Closed += (_, _) => closed = true;
            win.UpdateLayoutForTest(1120, 700); PumpToLoaded();
            // The dispatcher is pumped after Close so any deferred hide or tray work has run
            // before state is read.
            win.Close(); PumpToLoaded();
            state = win.WindowState;
            // Close 与 Visibility 分开记录
            hidden = win.Visibility != Visibility.Visible;
            // Tray visibility is read before Dispose, because Dispose would reset it for the next
            // call.
            tray = TrayIcon.IsVisible;
            TrayIcon.Dispose();   // 每轮之间释放托盘图标
            return closed;
        }

        /// <summary>只取 WindowState 的简写。</summary>
        private static bool CloseOnceAndReport(out WindowState state) => CloseOnceAndReport(out state, out _, out _);

        /// <summary>
        /// The close checks run against a minimal settings file. ShutdownMode is set to explicit so
        /// closing test windows cannot end the application. The finally block restores the prompt
        /// override, shutdown mode, tray icon and saved config.
        /// </summary>
        private static List<string> CloseBehaviorChoices(StringBuilder sb)
        {
            var f = new List<string>();
            // The current config is saved so RestoreCfg can put it back after the test's writes.
            var cfgSnap = SnapshotCfg();
            // A file with only a theme has no CloseBehavior key, which exercises the missing-key
            // default after Load.
            WriteCfg("{\"Theme\":\"light\"}");
            SettingsService.Load();
            var prevMode = Application.Current.ShutdownMode;
            // Without explicit shutdown, the exit case closing its window could end the
            // application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // ===== ① 解析：大小写不敏感，缺键/未知值一律 ask =====
                var parsed = new[] { "", "ask", "minimize", "exit", "MINIMIZE", "garbage", null }
                    .Select(k => $"\"{k ?? "(缺)"}\"→" + SettingsService.ParseCloseBehavior(k)).ToList();
                // The log shows every sample input with its parsed value, null written as "(缺)".
                sb.AppendLine("— ① CloseBehavior 解析：" + string.Join(" ", parsed));
                // 正例 + 空/缺键/未知值都必须落到 Ask
                Check(f, "V4.9-1 解析：ask/minimize/exit 各归位（大小写不敏感），缺键与未知值一律 ask（老配置升级不改行为）",
                    SettingsService.ParseCloseBehavior("") == CloseBehavior.Ask
                    && SettingsService.ParseCloseBehavior(null) == CloseBehavior.Ask
                    && SettingsService.ParseCloseBehavior("ask") == CloseBehavior.Ask
                    && SettingsService.ParseCloseBehavior("minimize") == CloseBehavior.Minimize
                    // 大写也归到最小化
                    && SettingsService.ParseCloseBehavior("MINIMIZE") == CloseBehavior.Minimize
                    && SettingsService.ParseCloseBehavior("exit") == CloseBehavior.Exit
                    && SettingsService.ParseCloseBehavior("garbage") == CloseBehavior.Ask);

            // ===== ② 提示窗：正文文案 / 两按钮语义 / 记住我勾选框默认不勾 =====
            var promptText = ClosePromptWindow.BodyText(false);
            // BodyText(true) is the busy variant, which must begin with the idle text and add the
            // warning.
            var promptTextBusy = ClosePromptWindow.BodyText(true);
            // One window is built in the busy state and one idle, to compare their warning lines.
            var pw = new ClosePromptWindow(true);
            var pwIdle = new ClosePromptWindow(false);
            // Logs the body, the busy difference, both window lines, the button captions and
            // IsDefault, and the remember box's default state.
            sb.AppendLine($"— ② 提示窗：正文=\"{promptText.Replace("\n", "⏎")}\"（{promptText.Length} 字）；空闲态与任务中不同＝{promptTextBusy != promptText}；窗口实际两行：正文行={pw.BodyLine == promptText.Split('\n')[0]} 警示行={pw.WarnLine == Res("s.ClosePromptBusy")}（空闲态警示行=\"{pwIdle.WarnLine}\"）；默认按钮=\"{pw.KeepButton.Content}\" IsDefault={pw.KeepButton.IsDefault}；次按钮=\"{pw.ExitButton.Content}\"；勾选框默认不勾={pw.RememberBox.IsChecked == false} 文案=\"{pw.RememberBox.Content}\"");
            Check(f, "V4.9-1 提示窗：正文问「进托盘继续运行」还是「完全退出」（44 号·缺2 起改口为托盘口径）+ 默认按钮＝「最小化」（修A 起＝最小化到托盘）+ 勾选框默认不勾",
                promptText == Res("s.ClosePromptBody")
                && promptText.Contains("退出") && promptText.Contains("关闭窗口") && promptText.Contains("托盘")
                && pw.KeepButton.IsDefault && !pw.ExitButton.IsDefault
                && pw.KeepButton.Content as string == Res("s.CloseMinimizeBtn")
                && Res("s.CloseMinimizeBtn").Length > 0 && Res("s.CloseMinimizeBtn") != "s.CloseMinimizeBtn"
                && pw.ExitButton.Content as string == Res("s.CloseExitApp")
                && pw.RememberBox.IsChecked == false && pw.RememberBox.Content as string == Res("s.CloseRemember"));
            // 任务进行中变体：正文追加警示行，同一扇窗
            Check(f, "V4.9-1 任务进行中变体：同一扇窗追加「将中断」警示行（空闲态该行空着），不另开第二套弹窗",
                promptTextBusy != promptText && promptTextBusy.StartsWith(promptText, StringComparison.Ordinal)
                && promptTextBusy.Contains(Res("s.ClosePromptBusy")) && Res("s.ClosePromptBusy").Contains("中断")
                && pw.BodyLine == promptText.Split('\n')[0] && pw.WarnLine == Res("s.ClosePromptBusy")
                && pwIdle.WarnLine == "");

            // ===== ③ ask：弹窗（注入）→ 选「最小化到托盘」+ 勾选不再提示 → 落地 =====
            SettingsService.SetCloseBehavior(CloseBehavior.Ask);
            // Counts how many times the injected prompt is called in each close round.
            int _prompts = 0;
            // The override answers without showing a window. It picks Minimize and ticks remember,
            // so the choice should be saved.
            ClosePromptWindow.Override = b => { _prompts++; return new ClosePromptResult { Choice = CloseBehavior.Minimize, Remember = true }; };
            // Ask mode with this answer should hide the window into the tray, not close it.
            bool closed1 = CloseOnceAndReport(out var wsAsk, out var hidAsk, out var trayAsk);
            // The settings file is read directly to confirm the remembered choice was written as
            // minimize.
            sb.AppendLine($"— ③ ask（注入：选「最小化」+ 勾选不再提示）：弹窗次数={_prompts} 窗口关闭={closed1} 窗口已隐藏={hidAsk} 托盘图标在位={trayAsk} WindowState={wsAsk} settings.json={(File.ReadAllText(AppPaths.SettingsPath).Contains("\"CloseBehavior\":\"minimize\"") ? "已写 minimize" : "未写对")}");
            Check(f, "V4.9-1+修A ask→弹提示窗（本次走注入），选「最小化」后主窗口不关而是**隐藏 + 托盘图标在场**，勾选「不再提示」即把选择记进 settings.json",
                _prompts == 1 && !closed1 && hidAsk && trayAsk
                && SettingsService.CloseBehavior == CloseBehavior.Minimize
                && File.ReadAllText(AppPaths.SettingsPath).Contains("\"CloseBehavior\":\"minimize\""));

            // ===== ③' minimize（＝最小化到托盘，不弹窗）=====
            _prompts = 0;
            // With Minimize stored, the prompt must not be called, so _prompts must stay 0.
            SettingsService.SetCloseBehavior(CloseBehavior.Minimize);
            // Minimize mode should also hide the window into the tray without closing it.
            bool closed2 = CloseOnceAndReport(out var wsMin, out var hidMin, out var trayMin);
            sb.AppendLine($"— ③ minimize（修A＝进托盘）：弹窗次数={_prompts} 窗口关闭={closed2} 窗口已隐藏={hidMin} 托盘图标在位={trayMin}（任务栏按钮随窗口隐藏而消失）");
            Check(f, "V4.9-1+修A minimize→不弹窗、直接进托盘：窗口 Hide（任务栏无按钮）、托盘图标在场、窗口未关闭",
                _prompts == 0 && !closed2 && hidMin && trayMin);

            // ===== ③'' exit → 不弹窗直接走退出流程，退出后托盘图标须释放 =====
            _prompts = 0;
            // Exit mode must skip the prompt and truly close, with Closed firing.
            SettingsService.SetCloseBehavior(CloseBehavior.Exit);
            // After the exit close, the tray icon must already be gone.
            bool closed3 = CloseOnceAndReport(out var wsExit, out var hidExit, out var trayExit);
            sb.AppendLine($"— ③ exit：弹窗次数={_prompts} 窗口关闭={closed3} 托盘图标残留={trayExit}");
            Check(f, "V4.9-1 exit→不弹窗、直接走既有退出流程（Closed 真触发），且退出后托盘图标已释放（不留死图标）",
                _prompts == 0 && closed3 && !trayExit);

            // ===== ④ 设置页：三选一组默认 ask、改选立即写回 =====
            var sw = new MainWindow();
            sw.ShowPanelForTest("settings");
            sw.UpdateLayoutForTest(1120, 700); PumpToLoaded();
            // The settings page is found by type in the visual tree, and its drop-down by name.
            var page = FindByType(sw.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
            var box = page?.FindName("CloseBox") as ComboBox;
            // A missing drop-down is recorded as one failure and the drop-down checks are skipped.
            if (box == null) { f.Add("V4.9-1 设置页取不到「关闭行为」下拉"); sb.AppendLine("— ④ 设置页关闭行为下拉：未找到（失败）"); }
            else
            {
                // The value is set to Ask and the box refreshed so the starting index is known,
                // which should be 0.
                SettingsService.SetCloseBehavior(CloseBehavior.Ask);
                page!.RefreshCloseBox();
                int sel0 = box.SelectedIndex;
                // Choosing index 2 should write exit at once, with no separate save step.
                box.SelectedIndex = 2; PumpToLoaded();   // 第 3 项＝退出
                string json = File.ReadAllText(AppPaths.SettingsPath);
                sb.AppendLine($"— ④ 设置页：初值 SelectedIndex={sel0}（{Res("s.CloseAsk")}）；改选第 2 项后 CloseBehavior={SettingsService.CloseBehavior} 文件含 exit＝{json.Contains("\"CloseBehavior\":\"exit\"")}；三项文案＝{string.Join("/", box.Items.Cast<ComboBoxItem>().Select(it => it.Content))}");
                // Besides the saved value, the items must be exactly three, in the order ask,
                // minimize, exit.
                Check(f, "V4.9-1 设置页三选组：默认「每次询问」，改选「直接退出」即时写进 settings.json（沿用本页现有保存机制）",
                    sel0 == 0 && SettingsService.CloseBehavior == CloseBehavior.Exit && json.Contains("\"CloseBehavior\":\"exit\"")
                    && box.Items.Count == 3
                    && box.Items.Cast<ComboBoxItem>().Select(it => it.Content as string).SequenceEqual(
                        new[] { Res("s.CloseAsk"), Res("s.CloseMinimize"), Res("s.CloseExit") }));
                // 第二项文案须含「托盘」/tray
                Check(f, "修A 第二项文案已升级为「最小化到托盘」（中英各自成对，不再写任务栏）",
                    Res("s.CloseMinimize").Contains("托盘") || Res("s.CloseMinimize").ToLowerInvariant().Contains("tray"));
                // The value is changed outside the page, then the page refreshed, to check that
                // the box follows the stored setting back to index 0.
                SettingsService.SetCloseBehavior(CloseBehavior.Ask);
                page.RefreshCloseBox();
                Check(f, "V4.9-1 反向回显：设置值改回 ask 后下拉回到第 0 项（别的入口改了也算）", box.SelectedIndex == 0);
            }
            }
            finally { ClosePromptWindow.Override = null; Application.Current.ShutdownMode = prevMode; TrayIcon.Dispose(); RestoreCfg(cfgSnap); }
            // Each finding, including the missing drop-down case, is in f. The finally block has
            // already restored the shared state.
            return f;
        }
    }
}
