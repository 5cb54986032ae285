/*
 * Checks the WPF look and lock behaviour of the main window and the history page, and writes a
 * readable report into a shared StringBuilder. Each Check* method returns a list of failure
 * messages, and an empty list means a pass. Every check sets the theme or language, builds a fresh
 * MainWindow and forces layout at a fixed size. It then walks the visual tree to read the colours,
 * texts, enabled flags and scroll offsets that were actually resolved. The app-wide theme and
 * language are shared state, so each method restores Light theme or ZhCN language before it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        // 主页与历史页按钮（主页：添加文件/添加文件夹/仅移除选中/清空队列/刷新/打印设置/开始/停止；历史页：刷新/导出CSV）
        // 浅色、深色两主题各一轮：解析出的按钮实际底色与字色成对入表（底/样式前景/内容字色/对比度），
        // 并核对主题键 BtnLightAreaTextBrush/BtnSolidTextBrush/BtnAccentTextBrush 的取值。
        private static TextBlock FindButtonLabel(System.Windows.Controls.Button b)
        {
            // Finds the TextBlock that really draws a button's caption. It keeps only TextBlocks
            // with non-empty text, prefers one whose text equals a string Content, then one with
            // no Unicode Private Use Area characters (U+E000–U+F8FF), then any. It returns null
            // when the button has no text at all.
            if (b == null) return null;
            var tbs = FindByType(b, typeof(System.Windows.Controls.TextBlock))
                .Cast<System.Windows.Controls.TextBlock>()
                .Where(t => t.Text != null && t.Text.Length > 0).ToList();
            var hit = tbs.FirstOrDefault(t => b.Content is string cs && t.Text == cs);
            if (hit != null) return hit;
            // The Private Use Area filter skips icon-glyph TextBlocks, so an icon sitting before
            // the caption is not taken as the label.
            hit = tbs.FirstOrDefault(t => t.Text.All(c => c < '\uE000' || c > '\uF8FF'))
                  ?? tbs.FirstOrDefault();
            return hit;
        }

        /// <summary>
        /// Logs one row per button: background, style Foreground, label colour and contrast. When
        /// assert is true it also appends failures to bad. The checks run in a set order: a missing
        /// button is logged and stops here; the label colour must equal the style Foreground;
        /// disabled buttons stop after that; BtnRemove has its own fixed colour; all others must
        /// match a theme key and meet a contrast rule.
        /// </summary>
        private static void ReportButtonColors(System.Windows.Controls.Button b, string bn, AppTheme th, bool assert, StringBuilder sb, List<string> bad)
        {
            string t = th == AppTheme.Dark ? "深色" : "浅色";
            if (b == null) { sb.AppendLine("    " + t + " 按钮 " + bn + " 未找到"); if (assert) bad.Add(t + " 按钮 " + bn + " 未找到"); return; }
            // Non-solid brushes are replaced by the given fallbacks, White for the background and
            // Black for the text, so gradients or null brushes still give a comparable colour.
            Color bg = SolidColorOr(b.Background, Colors.White), st = SolidColorOr(b.Foreground, Colors.Black);
            TextBlock tbt = FindButtonLabel(b);
            // The label's own Foreground is preferred because it is what is drawn. If no label is
            // found, the button's Foreground is used and the next equality check then fails.
            Color ct = SolidColorOr(tbt != null ? tbt.Foreground : b.Foreground, Colors.Black);
            double ratio = ContrastRatio(bg, ct);
            // A fill counts as light when it is mostly opaque (A > 200) and its weighted luma
            // (0.299/0.587/0.114) is above 200. For example, pure white gives 255 and is light;
            // RGB(64,158,255) gives about 19.1 + 92.7 + 29.1 = 140.9 and counts as solid.
            bool light = bg.A > 200 && (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) > 200;
            sb.AppendLine("    " + t + " " + bn + " 启用=" + b.IsEnabled + " 底=" + HexRgb(bg) + " 样式前景=" + HexRgb(st) + " 内容字色=" + HexRgb(ct) + " 对比度=" + ratio.ToString("0.00") + (light ? "（浅底）" : "（实底）"));
            if (!assert) return;
            Check(bad, t + " " + bn + " 字色仍钉在内容元素上＝按钮样式前景（三批修复B 骨架不回退）",
                tbt != null && ct.R == st.R && ct.G == st.G && ct.B == st.B);
            // Disabled buttons are only checked for the label/style match, because their colours
            // come from the disabled state and not from the keys tested below.
            if (!b.IsEnabled) return;

            // 删除（朴素红）是设计给定的白底红字配对，反向钉住它不动。
            if (bn == "BtnRemove")
            {
                // BtnRemove is matched against fixed RGB 245,108,108 rather than a theme key, and
                // it skips the contrast rule.
                Check(bad, t + " BtnRemove 朴素红字色仍＝拍板 #F56C6C（白底红字配对，V4.5-1 明确不动）",
                    ct.R == 245 && ct.G == 108 && ct.B == 108);
                return;
            }
            // 配色：
            //   浅底 → BtnLightAreaTextBrush
            //   实底 → BtnSolidTextBrush
            string wantName = light ? "BtnLightAreaTextBrush" : "BtnSolidTextBrush";
            Color want = ExpectedButtonTextColor(wantName, th);
            Check(bad, t + " " + bn + " " + (light ? "浅底" : "实底") + "字色＝" + wantName
                + "（期望 " + HexRgb(want) + " 实测 " + HexRgb(ct) + "）",
                ct.R == want.R && ct.G == want.G && ct.B == want.B);

            // The 4.5 contrast floor applies to every light fill and to every fill in the Light
            // theme.
            if (light || th == AppTheme.Light)
            {
                // WCAG contrast of 4.5:1 between the label colour and the background.
                Check(bad, t + " " + bn + " 对比度≥4.5（实测 " + ratio.ToString("0.00")
                    + "，字 " + HexRgb(ct) + " 底 " + HexRgb(bg) + "）", ratio >= 4.5);
            }
            else
            {
                // 深色实底：只钉死白字零回退，对比度值只入表不当判据
                Check(bad, t + " " + bn + " 深色实底＝三批白字零回退（对比度 " + ratio.ToString("0.00")
                    + " 与三批同值：白字压拍板底色，底色层本批未动）",
                    ct.R >= 250 && ct.G >= 250 && ct.B >= 250);
            }
        }

        /// <summary>
        /// Runs both themes, Light then Dark. For each it checks the three button text keys, the
        /// main-page buttons, the history toolbar buttons and the hover text colour. The theme and
        /// language are applied before the MainWindow is created, so the new window resolves the
        /// resources of the theme under test.
        /// </summary>
        private static List<string> CheckButtonTextColors(StringBuilder sb)
        {
            var bad = new List<string>();
            foreach (AppTheme th in new[] { AppTheme.Light, AppTheme.Dark })
            {
                string t = th == AppTheme.Dark ? "深色" : "浅色";
                // ZhCN is forced so the button contents used by FindButtonLabel are the same in
                // both passes.
                App.ApplyTheme(th); App.ApplyLanguage(AppLanguage.ZhCN);
                sb.AppendLine("— 主题键（" + t + "）");
                foreach (var name in new[] { "BtnLightAreaTextBrush", "BtnSolidTextBrush", "BtnAccentTextBrush" })
                {
                    var c = ResourceBrushColor(name); Color want = ExpectedButtonTextColor(name, th);
                    sb.AppendLine("    键 " + name + " = " + HexRgb(c) + "（期望 " + HexRgb(want) + "）");
                    Check(bad, t + " 主题键 " + name + " 值正确（" + HexRgb(c) + "）",
                        c.R == want.R && c.G == want.G && c.B == want.B);
                }
                // A fresh window per theme, laid out at 1120x700 so templates are applied and the
                // label TextBlocks exist before colours are read.
                var w = new MainWindow(); w.UpdateLayoutForTest(1120, 700);
                sb.AppendLine("— 主页真按钮（" + t + "）");
                foreach (var bn in new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" })
                    ReportButtonColors(w.FindName(bn) as System.Windows.Controls.Button, bn, th, true, sb, bad);

                // The history page is only found in the visual tree after its panel is shown and
                // laid out again. If it is still missing, null is passed and the button is
                // reported as not found.
                w.ShowPanelForTest("history");
                w.UpdateLayoutForTest(1120, 700);
                var hp = FindByType(w.Content as System.Windows.FrameworkElement, typeof(HistoryPage))
                    .Cast<HistoryPage>().FirstOrDefault();
                sb.AppendLine("— 历史页工具栏（" + t + "）");
                foreach (var bn in new[] { "BtnRefresh", "BtnExport" })
                    ReportButtonColors(hp == null ? null : hp.FindName(bn) as System.Windows.Controls.Button, "历史页 " + bn, th, true, sb, bad);

                // 悬停态字色（主页"添加文件夹"；取样式 IsMouseOver 触发器的 Foreground Setter，逐主题读到自己的样式）
                var addFolderButton = w.FindName("BtnAddFolder") as System.Windows.Controls.Button;
                string accent = "(未取到)";
                // Reads the Foreground setter of the first IsMouseOver trigger in the button's
                // style, without hovering. Any missing step leaves accent as the not-found text,
                // which then fails the comparison.
                if (addFolderButton != null && addFolderButton.Style != null)
                {
                    foreach (var tg in addFolderButton.Style.Triggers)
                        if (tg is Trigger trg && trg.Property.Name == "IsMouseOver")
                        {
                            var fw = trg.Setters.OfType<Setter>().FirstOrDefault(s2 => s2.Property.Name == "Foreground");
                            if (fw == null) break;
                            var br = ResolveSetterBrush(fw.Value);
                            // Only a SolidColorBrush gives a hex value, and the loop stops at the
                            // first IsMouseOver trigger whatever the outcome.
                            if (br is SolidColorBrush hb) accent = HexRgb(hb.Color); else break;
                            break;
                        }
                }
                Color wantAccent = ExpectedButtonTextColor("BtnAccentTextBrush", th);
                // The contrast of the accent key against #ECF5FF is only logged; it is not
                // checked.
                sb.AppendLine("    " + t + " 悬停字色（样式触发器解析值）=" + accent + "；键=" + HexRgb(wantAccent)
                    + " 配浅蓝底 #ECF5FF 对比度=" + ContrastRatio(wantAccent, Color.FromRgb(0xEC, 0xF5, 0xFF)).ToString("0.00")
                    + "（Element Plus 拍板蓝字属底色/边框层，本批未动；数字随本批如实报需求方）");
                // Hex strings are compared, so an unresolved accent text never equals a key value.
                Check(bad, t + " 悬停态解析出的字色＝键值（" + HexRgb(wantAccent) + "，两主题同值）",
                    accent == HexRgb(wantAccent));
            }
            // Restores the Light theme so later checks start from it. The language is left as
            // ZhCN.
            App.ApplyTheme(AppTheme.Light);
            return bad;
        }

        /// <summary>
        /// Turns a Setter.Value into a Brush. A Brush is returned as is. A DynamicResource with a
        /// string key, or a bare string, is looked up through Application.Current.TryFindResource.
        /// Anything else, including a non-string resource key, gives null.
        /// </summary>
        private static Brush ResolveSetterBrush(object v)
        {
            if (v is Brush br0) return br0;
            var key = (v as System.Windows.DynamicResourceExtension)?.ResourceKey as string ?? v as string;
            if (key != null) return System.Windows.Application.Current.TryFindResource(key) as Brush;
            return null;
        }

        /// <summary>
        /// Every DataGridCell under the row, in visual-tree order, so index 4 is the fifth column.
        /// </summary>
        private static List<DataGridCell> CellsOfRow(DataGridRow row)
        {
            return FindDerived(row, typeof(DataGridCell)).Cast<DataGridCell>().ToList();
        }

        /// <summary>
        /// Forces layout at the given size before returning the root, because
        /// FindByType/FindDerived only see elements that templates and layout have generated.
        /// </summary>
        private static FrameworkElement LayoutAndGetContent(MainWindow w, double wid = 1120, double hei = 700)
        {
            w.UpdateLayoutForTest(wid, hei);
            return w.Content as FrameworkElement;
        }

        /// <summary>
        /// Picks the first ScrollViewer with a non-zero viewport, skipping nested ones that were
        /// never laid out. It returns null if there is none.
        /// </summary>
        private static ScrollViewer FindInnerScrollViewer(DataGrid grid)
        {
            return FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>()
                .FirstOrDefault(sv => sv.ViewportHeight > 0);
        }

        /// <summary>
        /// Only rows with ActualHeight &gt; 0 are counted, so rows that virtualization did not
        /// realize or lay out are left out. Each call walks the tree again.
        /// </summary>
        private static List<System.Windows.Controls.CheckBox> RowCheckBoxes(DataGrid grid)
        {
            return FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>()
                .Where(r => r.ActualHeight > 0)
                .SelectMany(r => FindDerived(r, typeof(System.Windows.Controls.CheckBox)).Cast<System.Windows.Controls.CheckBox>())
                .ToList();
        }

        /// <summary>
        /// Same row filter as RowCheckBoxes, for any element type inside the rows.
        /// </summary>
        private static List<T> ElementsInRows<T>(DataGrid grid) where T : FrameworkElement
        {
            return FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>()
                .Where(r => r.ActualHeight > 0)
                .SelectMany(r => FindDerived(r, typeof(T)).Cast<T>())
                .ToList();
        }

        /// <summary>
        /// Uses Name, or the type name when it is empty, with duplicates removed, for a short log
        /// of which cell controls were found.
        /// </summary>
        private static string JoinElementNames<T>(List<T> els) where T : FrameworkElement
        {
            return string.Join(",", els.Select(e => string.IsNullOrEmpty(e.Name) ? e.GetType().Name : e.Name).Distinct());
        }

        // 真点击表头复选框（程序触发，不读文案，外文化不绊脚）
        private static void RaiseHeaderClick(System.Windows.Controls.CheckBox hcb)
        {
            // Raising ClickEvent only runs the Click handlers. It does not go through
            // ToggleButton.OnClick, so IsChecked is not toggled by this call itself.
            hcb.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        // 历史页状态列外文化跟随 + 状态色与主页同键
        // （状态文案取资源键 s.HistStatusOk/s.HistStatusFail，上色取 StatusOkTextBrush/StatusFailTextBrush）
        private static List<string> CheckHistoryStatusColumn(StringBuilder sb)
        {
            // Checks the history status column in ZhCN then EnUS. The text must be one of two
            // fixed words per language, and the colours must equal
            // StatusOkTextBrush/StatusFailTextBrush. It returns at once if the history page cannot
            // be found.
            var messages = new List<string>();
            var w = new MainWindow(); w.ShowPanelForTest("history");
            var hp = FindByType(LayoutAndGetContent(w), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            if (hp == null) { messages.Add("历史页未找到"); return messages; }
            var grid = hp.FindName("Grid") as DataGrid;
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyLanguage(lang);
                // Seeds 12 rows again per language, so the second pass does not read text left
                // over from the first.
                hp.SeedRowsForTest(12);                 // 每项彼此独立，不叠残留
                // Layout, then a dispatcher pump to the Loaded priority, then layout again, so the
                // seeded rows are generated and their bindings have resolved before reading.
                grid.UpdateLayout(); PumpToLoaded(); grid.UpdateLayout();
                var rows = FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).ToList();
                string langName = lang == AppLanguage.EnUS ? "英文" : "中文";
                sb.AppendLine("— 历史页状态列（" + langName + "）已呈现行 " + rows.Count + "；资源键 ok=\"" + Res("s.HistStatusOk") + "\" fail=\"" + Res("s.HistStatusFail") + "\"");
                var texts = new List<string>();
                Color? okFg = null, failFg = null;
                int idx = 0;
                foreach (var row in rows)
                {
                    var cells = CellsOfRow(row);
                    // Rows with fewer than five cells, or without a TextBlock in the fifth cell,
                    // are skipped. idx still advances so it keeps matching the row position.
                    if (cells.Count < 5) { idx++; continue; }
                    var tb = FindByType(cells[4], typeof(System.Windows.Controls.TextBlock)).Cast<System.Windows.Controls.TextBlock>().FirstOrDefault();
                    if (tb == null) { idx++; continue; }
                    texts.Add(tb.Text);
                    Color fg = SolidColorOr(tb.Foreground, Colors.Black);
                    // Rows at positions 0, 5, 10 are taken as failed and all others as succeeded.
                    // The colour of the last row of each kind is kept; if no row of a kind is
                    // read, that colour stays null and the colour check fails.
                    if (idx % 5 != 0) okFg = fg; else failFg = fg;
                    idx++;
                }
                string wantOk = lang == AppLanguage.EnUS ? "Success" : "成功";
                string wantFail = lang == AppLanguage.EnUS ? "Failed" : "失败";
                Check(messages, langName + " 状态列文案取自资源键（应为 \"" + wantOk + "\"/\"" + wantFail + "\"，实取样例 ["
                    + string.Join(",", texts.Distinct().Take(4)) + "]）",
                    texts.Count > 0 && texts.All(t => t == wantOk || t == wantFail));
                if (lang == AppLanguage.EnUS)
                    Check(messages, "英文界面状态列不再出现中文「成功/失败」",
                        texts.All(t => !t.Contains("成功") && !t.Contains("失败")));
                Color wOk = ResourceBrushColor("StatusOkTextBrush"), wFail = ResourceBrushColor("StatusFailTextBrush");
                Check(messages, langName + " 状态列上色与主页修整16 同键（成功 " + (okFg.HasValue ? HexRgb(okFg.Value) : "(无量)")
                    + " 期望 " + HexRgb(wOk) + "／失败 " + (failFg.HasValue ? HexRgb(failFg.Value) : "(无量)") + " 期望 " + HexRgb(wFail) + "）",
                    okFg.HasValue && failFg.HasValue && okFg.Value == wOk && failFg.Value == wFail);
            }
            // Restores ZhCN for later checks.
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("    CSV 导出口径不变：仍写同一字段（导出语言跟界面语言）");
            return messages;
        }

        // DataGrid 滚动不被锁死
        // 打印态下 DataGrid 本体保持 IsEnabled=true（滚动条、虚拟化、选中都是它的事），
        // 只禁用行内勾选框/输入框/按钮与表头全选框；恢复后全部还原可用，添加入口照常放行。
        private static List<string> CheckGridScrollsWhileLocked(StringBuilder sb)
        {
            // Fills the queue with 40 rows in a small window, then checks: in idle state the row
            // controls are enabled; in busy state the DataGrid stays enabled but the row controls
            // and the header checkbox are disabled, and scrolling still changes the offset; after
            // release everything is enabled again and adding a file adds exactly one row.
            var bad = new List<string>();
            // A unique temp folder per run, so leftover files from other runs cannot become rows.
            // It is deleted at the end, and errors during deletion are ignored.
            var tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45S-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var w = new MainWindow();
            for (int i = 0; i < 40; i++) NewRow(w, tmp, "可滚动取证" + (i + 1) + ".pdf");
            // A height of 620 makes 40 rows taller than the viewport, so ScrollableHeight should
            // be above zero.
            var root = LayoutAndGetContent(w, 1120, 620);     // 小窗口触发滚动
            var grid = w.FindName("Grid") as DataGrid;
            var sv = FindInnerScrollViewer(grid);
            double scrollable = sv == null ? -1 : sv.ScrollableHeight;
            sb.AppendLine("— 取证环境：内层 ScrollViewer ScrollableHeight=" + scrollable.ToString("0.#")
                + "（无窗口渲染下虚拟化只按已生成行估 extent，行数灌 40 也只有这一截；判定看的是「能滚＋偏移真的变」，不是绝对高度）");
            Check(bad, "V4.5-3 取证环境：确实有可滚高度（ScrollableHeight " + scrollable.ToString("0.#") + " > 0）",
                scrollable > 0);
            System.Func<List<System.Windows.Controls.CheckBox>> rowBoxes = () => RowCheckBoxes(grid);
            sb.AppendLine("— 空闲态：表格可用=" + grid.IsEnabled + " 行勾选框可用数=" + rowBoxes().Count(c => c.IsEnabled) + "/" + rowBoxes().Count);
            // 空闲态同样锁住行内控件可用，防"改坏了空闲态还锁"的假阳性
            Check(bad, "V4.5-3 空闲态：表格可用 + 行内勾选框/输入框/参数按钮都可用",
                grid.IsEnabled && rowBoxes().Count > 0 && rowBoxes().All(c => c.IsEnabled) && PrintLock.Instance.Idle && !PrintLock.Instance.Busy);
            // 进入打印态
            w.SetControlsBusyForTest(true);
            // Layout is run again so the busy state reaches the realized rows before their enabled
            // flags are read. The ScrollViewer is then looked up again.
            w.UpdateLayoutForTest(1120, 620);       // 重新布局，让禁用状态落进行内
            sv = FindInnerScrollViewer(grid);
            var managed = rowBoxes();
            int cbTotal = managed.Count, cbDis = managed.Count(c => !c.IsEnabled);
            var cellBoxes = ElementsInRows<System.Windows.Controls.TextBox>(grid);
            int txtTotal = cellBoxes.Count, txtDis = cellBoxes.Count(t => !t.IsEnabled);
            var btnCells = ElementsInRows<System.Windows.Controls.Button>(grid);
            int btnTotal = btnCells.Count, btnDis = btnCells.Count(b => !b.IsEnabled);
            var hcb = FindHeaderCheck(root);
            sb.AppendLine("— 打印态实取：DataGrid IsEnabled=" + grid.IsEnabled + "；行勾选框禁用 " + cbDis + "/" + cbTotal
                + "；格内输入框禁用 " + txtDis + "/" + txtTotal + "；参数/重试按钮禁用 " + btnDis + "/" + btnTotal
                + "；表头全选框可用=" + (hcb == null ? "(无)" : hcb.IsEnabled.ToString())
                + "；输入框=" + JoinElementNames(cellBoxes) + " 按钮=" + JoinElementNames(btnCells));
            Check(bad, "V4.5-3 打印态：DataGrid 本体保持 IsEnabled=true（滚动与选中不受影响）",
                grid.IsEnabled);
            Check(bad, "V4.5-3 打印态：PrintLock.Busy=true 且 Idle=false（行内控件绑的就是它）",
                PrintLock.Instance.Busy && !PrintLock.Instance.Idle);
            // Each category must be non-empty as well as fully disabled, so finding no controls
            // counts as a failure and not as a pass.
            Check(bad, "V4.5-3 打印态：行内四类控件全部禁用（勾选框 " + cbDis + "/" + cbTotal + "、输入框 " + txtDis + "/" + txtTotal
                + "、按钮 " + btnDis + "/" + btnTotal + "、表头全选框）",
                cbTotal > 0 && cbDis == cbTotal && txtTotal > 0 && txtDis == txtTotal && btnTotal > 0
                && btnDis == btnTotal && hcb != null && !hcb.IsEnabled);
            // 真实滚动一次：偏移 + 180
            double before = sv == null ? -1 : sv.VerticalOffset;
            // If no ScrollViewer was found, before and after both stay -1 and the check below
            // fails.
            if (sv != null) sv.ScrollToVerticalOffset(before + 180);
            grid.UpdateLayout();
            double after = sv == null ? -1 : sv.VerticalOffset;
            sb.AppendLine("— 打印态真实滚动：VerticalOffset " + before.ToString("0.#") + " → " + after.ToString("0.#"));
            Check(bad, "V4.5-3 打印态：滚动条仍可操作（ScrollToVerticalOffset 之后偏移真的变了 "
                + before.ToString("0.#") + "→" + after.ToString("0.#") + "）", after > before);
            // 恢复态：行内控件全部还原可用
            w.SetControlsBusyForTest(false);
            // Busy is released and layout is run again before the enabled flags are read back.
            w.UpdateLayoutForTest(1120, 620);
            managed = rowBoxes();
            hcb = FindHeaderCheck(root);
            sb.AppendLine("— 恢复态：行勾选框可用 " + managed.Count(c => c.IsEnabled) + "/" + managed.Count
                + "，表头全选框可用=" + (hcb == null ? "(无)" : hcb.IsEnabled.ToString()));
            Check(bad, "V4.5-3 恢复态：行内控件全部还原可用（不是只把表格放开）",
                managed.Count > 0 && managed.All(c => c.IsEnabled) && hcb != null && hcb.IsEnabled
                && !PrintLock.Instance.Busy && PrintLock.Instance.Idle);
            // 恢复后添加入口照常放行
            string newPdf = Path.Combine(tmp, "打印后新来的.pdf");
            BuildSamplePdf(newPdf);
            int rowsBefore = w.RowTotalForTest;
            // The result of AddFilesForTest is compared with the row count taken just before, so
            // the add must have accepted exactly one file.
            Check(bad, "V4.5-3 恢复后添加收口照常放行（不是把入口焊死）", w.AddFilesForTest(new[] { newPdf }) == rowsBefore + 1);
            try { Directory.Delete(tmp, true); } catch { }
            return bad;
        }
    }
}
