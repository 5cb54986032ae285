/*
 * Runs UI self-checks on the main window and the history page. It checks header select-all read
 * back from the row checkboxes in the visual tree, RowVm change notification, screenshots per
 * theme and language, and that the folder-monitor feature is gone from types, navigation, settings
 * and resources. Each case passes a label and condition to Check with a shared list, and detail
 * numbers go to a StringBuilder. The two entry points set the global theme and language to
 * Light/ZhCN before and after their work so later tests start from a known state. The settings
 * helpers snapshot settings.json, overwrite it and restore it, calling SettingsService.Load after
 * each write so in-memory settings follow the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using BatchPrintCN.Core;
using DataGrid = System.Windows.Controls.DataGrid;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// 全选四情形：从表头点击（走表头自己的 Click 事件，与真人点鼠标同一条路径）到可视树实取，
    /// 不借按钮 Command；点完立刻断言，不留「下一帧再看」的缝。
    /// </summary>
    private static List<string> HeaderSelectAllCases(StringBuilder sb)
    {
        // Holds the outcomes of this method's Check calls and is returned to
        // ButtonColorScrollAndSelectAllUi, which merges it into its problem list.
        var list = new List<string>();
        // A fresh Guid in "N" format (32 hex digits, no hyphens) gives each run its own folder, so
        // the imported PDF names never meet files from an earlier run.
        var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45C-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as DataGrid;
        // The header checkbox is looked up only after laying the window out at 1120x700. Without
        // it every later case would dereference null, so the method returns right after recording
        // that fact.
        var head = FindHeaderCheck(LayoutAndGetContent(w, 1120, 700));
        Check(list, "V4.5-4 取证环境：表头全选框已呈现", head != null);
        if (head == null) return list;

        /* ① 空列表点表头：不报错 */
        RaiseHeaderClick(head);
        // Layout runs again after each click so the grid's row containers reflect the new state
        // before anything is read back.
        w.UpdateLayoutForTest(1120, 700);
        Check(list, "V4.5-4 情形① 空列表点表头：不崩、表头仍为未选中、没有凭空多出行",
            head.IsChecked == false && w.RowTotalForTest == 0);

        // Eight rows are imported, named 全选清除1.pdf to 全选清除8.pdf.
        for (var i = 0; i < 8; i++) NewRow(w, dir, "全选清除" + (i + 1) + ".pdf");
        // The header is found again after the rows are added and laid out, rather than reusing the
        // reference taken on the empty grid.
        head = FindHeaderCheck(LayoutAndGetContent(w, 1120, 700));
        // Only checkboxes actually found in the grid are counted, and the precondition asks for at
        // least 5 of them rather than all 8.
        var boxes = RowCheckBoxes(grid);
        sb.AppendLine($"— 导入后：已呈现行勾选框 {boxes.Count} 个，勾上 {boxes.Count(b => b.IsChecked == true)} 个；表头={head.IsChecked}");
        Check(list, "V4.5-4 前提：新导入的行默认全勾、表头为全选态",
            boxes.Count >= 5 && boxes.All(b => b.IsChecked == true) && head.IsChecked == true);

        /* ② 全取消后可视树实取：每一行的 CheckBox.IsChecked 都须是 false（这才是用户盯着的那个 √） */
        RaiseHeaderClick(head);
        w.UpdateLayoutForTest(1120, 700);
        boxes = RowCheckBoxes(grid);
        // Counts both checked and indeterminate (null) boxes, since anything other than false
        // counts as a leftover tick.
        int lingering = boxes.Count(b => b.IsChecked != false);
        sb.AppendLine($"— 全取消后可视树实取：{boxes.Count} 个行勾选框，未清除 {lingering} 个；VM Checked 全 false={w.RowsForTest.All(r => !r.Checked)}");
        Check(list, $"V4.5-4 情形② 全取消后可视树逐行实取 CheckBox.IsChecked==false（行上 √ 立即消失，未清除={lingering}）",
            boxes.Count > 0 && lingering == 0 && w.RowsForTest.All(r => !r.Checked));

        /* ③ 行手改一个 → 表头半选(null) → 再点表头全部补齐（半选态两次点击的语义用户一定会踩） */
        w.RowsForTest[0].Checked = true;
        w.UpdateStatusForTest();
        w.UpdateLayoutForTest(1120, 700);
        boxes = RowCheckBoxes(grid);
        Check(list, "V4.5-4 情形③a 行手改一个 → 表头变半选(null) 且那一行的 √ 出现在可视树里",
            head.IsChecked == null && boxes.Count > 0 && boxes[0].IsChecked == true);
        // Clicking a header in the null state is expected to check every row, not clear them, so
        // the assertion asks for all true.
        RaiseHeaderClick(head);
        w.UpdateLayoutForTest(1120, 700);
        boxes = RowCheckBoxes(grid);
        Check(list, $"V4.5-4 情形③b 半选点表头 → 全部补齐（可视树实取 {boxes.Count(b => b.IsChecked == true)}/{boxes.Count}）",
            boxes.Count > 0 && boxes.All(b => b.IsChecked == true) && head.IsChecked == true);

        /* ④ 第二轮全取消仍然干净（只清一轮会把「某次点击不生效」当通过） */
        RaiseHeaderClick(head);
        w.UpdateLayoutForTest(1120, 700);
        boxes = RowCheckBoxes(grid);
        Check(list, $"V4.5-4 情形④ 第二轮全取消仍然干净（未清除={boxes.Count(b => b.IsChecked != false)}）",
            boxes.All(b => b.IsChecked == false));

        /* ⑤ 根因收口：RowVm.Checked 自己发 PropertyChanged（同值不通知，异值才通知） */
        Check(list, "V4.5-4 根因收口：RowVm.Checked 确实发 PropertyChanged（同值不通知，异值才通知）",
            RowCheckedNotifiesOnChange());
        return list;
    }

    /// <summary>
    /// Builds a real PDF and a job from it so the RowVm is created the same way an imported row is.
    /// Returns false if no job can be made, so this case fails instead of throwing.
    /// </summary>
    private static bool RowCheckedNotifiesOnChange()
    {
        var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45T-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "样本.pdf");
        BuildSamplePdf(file);
        var job = FileClassifier.CreateJob(file);
        if (job == null) return false;
        var r = new RowVm(job);
        int hits = 0;
        // Filters by property name so that notifications for other RowVm properties do not count
        // as hits.
        r.PropertyChanged += (_, e) => { if (e.PropertyName == "Checked") hits++; };
        r.Checked = false;   // 异值 → 通知
        r.Checked = false;   // 同值 → 不通知（否则就是在造抖动）
        r.Checked = true;    // 又一次异值 → 通知
        // Traced: false (a change from the initial value) gives 1, false again gives no event, and
        // true gives 2. A count of 3 means same-value assignments also notify.
        return hits == 2;
    }

    /// <summary>
    /// Runs the four UI check groups in a fixed order and joins every failure into one "失败："
    /// string, separated by "；". With no failures it returns the fixed pass text.
    /// </summary>
    internal static string ButtonColorScrollAndSelectAllUi()
    {
        var sb = new StringBuilder();
        var problems = new List<string>();
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            sb.AppendLine("======== V4.5-1 按钮字色按主题分治（决1：浅色回旧观感） ========");
            problems.AddRange(CheckButtonTextColors(sb));

            sb.AppendLine("======== V4.5-2 历史页状态列按语言出文案 + 状态上色（决2） ========");
            problems.AddRange(CheckHistoryStatusColumn(sb));

            sb.AppendLine("======== V4.5-3 打印中锁交互不锁滚动（决9a） ========");
            problems.AddRange(CheckGridScrollsWhileLocked(sb));

            sb.AppendLine("======== V4.5-4 全选四情形 + 全取消后行上 √ 即时消失（决9b） ========");
            problems.AddRange(HeaderSelectAllCases(sb));

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception e) { problems.Add("探针异常 " + e.Message); sb.AppendLine(e.ToString()); }
        // The log is written as UTF-8 with a BOM next to the executable. A write failure is
        // swallowed so it cannot change the verdict.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V45一批字色滚动条定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        if (problems.Count > 0) return "失败：" + string.Join("；", problems);
        return "通过（浅色按钮字色回旧观感 #201F1E·实底也回深字（浅底 16.46、实底 5.92/5.68 均 ≥4.5），深色浅底 #606266 达 6.11、实底＝三批白字零回退（白字压拍板底色 2.78/2.90，与三批同值且底色层未动，数字如实报） / 历史页状态列中英切换正确且成功绿失败红与主页同键 / 打印中 DataGrid 保持可用且真的能滚（offset 实取变化），行内勾选·份数页码输入·参数「修改」·重试全灰，停止后全还原 / 全选四情形走可视树实取、全取消后行上 √ 立即消失；逐条数字见 V45一批字色滚动条定位.txt。V4.5-5 监视文件夹已移出，断言见 V4.7 行）";
    }

    /// <summary>
    /// Renders screenshots and returns 0 or 1. Failures from RenderWindow and any exception are
    /// folded in with |=, and the log file name comes from the caller.
    /// </summary>
    internal static int ButtonColorScrollAndSelectAllRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45R-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            /* —— ① 按钮字色：浅色回退旧观感深字、深色白字保持原值；各图目视 —— */
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var tag = theme == AppTheme.Dark ? "深色" : "浅色";

                var w = new MainWindow();
                // Forty rows give the grid content to scroll through for the busy-state scroll
                // check below.
                for (var i = 0; i < 40; i++) NewRow(w, dir, $"五批可取证行{i + 1}.pdf");
                w.UpdateLayoutForTest(1120, 700);
                // The star-fill request and the pump to Loaded come before RelayoutWindowRoot, so
                // the snapshot scope reflects the settled layout.
                w.RequestStarFill(); PumpToLoaded();
                var scope = RelayoutWindowRoot(w, 1120, 700);

                // Names that FindName cannot resolve are dropped by the Where, so the snapshot
                // gets only the elements that exist; the ! only silences the nullable warning.
                var top = new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear" }
                    .Select(n => w.FindName(n) as FrameworkElement).Where(x => x != null).ToArray();
                sb.AppendLine($"工具栏特写（{tag}）：" + SnapFlatGroup(scope, top!, $"V45按钮字色-主页工具栏-{tag}.png", 360));

                var bottom = new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }
                    .Select(n => w.FindName(n) as FrameworkElement).Where(x => x != null).ToArray();
                sb.AppendLine($"底栏特写（{tag}）：" + SnapFlatGroup(scope, bottom!, $"V45按钮字色-主页底栏-{tag}.png", 360));

                /* 打印中：行内四个控件已灰 + DataGrid 可用且真的能滚 */
                w.SetControlsBusyForTest(true);
                w.UpdateLayoutForTest(1120, 700);
                var grid = w.FindName("Grid") as DataGrid;
                var sv = FindInnerScrollViewer(grid);
                // -1 stands for "no inner ScrollViewer found", so both readings log -1 and the
                // offset change shows as none.
                double before = sv == null ? -1 : sv.VerticalOffset;
                sb.AppendLine($"打印态-滚动前：" + SnapFlat(grid, $"V45打印中可滚动-前-{tag}.png", 120));
                // ScrollViewer queues the offset change and applies it during layout. That is why
                // the grid is laid out before the second offset is read.
                if (sv != null) sv.ScrollToVerticalOffset(before + 200);   // 发滚动意图（模拟鼠标滚轮）
                grid!.UpdateLayout();
                double after = sv == null ? -1 : sv.VerticalOffset;
                sb.AppendLine($"打印态-滚动后（offset {before:0.#}→{after:0.#}）：" + SnapFlat(grid, $"V45打印中可滚动-后-{tag}.png", 120));
                // Busy mode is switched off after the two snapshots for this theme.
                w.SetControlsBusyForTest(false);
            }

            /* 历史页工具栏按钮字色：浅色、深色各一张 */
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var tag = theme == AppTheme.Dark ? "深色" : "浅色";
                var wh = new MainWindow();
                wh.ShowPanelForTest("history");
                var scope = LayoutAndGetContent(wh, 1120, 700);
                // Assumes the history panel hosts a HistoryPage; the ! makes a missing page throw
                // into the catch, which sets bad.
                var page = FindByType(scope, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                page!.SeedRowsForTest(12);
                wh.UpdateLayoutForTest(1120, 700);
                PumpToLoaded();
                // The root is laid out again after seeding and pumping, so the toolbar snapshot
                // shows the seeded page.
                scope = RelayoutWindowRoot(wh, 1120, 700);
                var historyButtons = new[] { "BtnRefresh", "BtnExport" }
                    .Select(n => page.FindName(n) as FrameworkElement).Where(x => x != null).ToArray();
                sb.AppendLine($"历史页工具栏特写（{tag}）：" + SnapFlatGroup(scope, historyButtons!, $"V45按钮字色-历史页工具栏-{tag}.png", 360));
            }

            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyTheme(AppTheme.Light);           // 状态列改动与主题无关，固定浅色出图以便成对目视
                App.ApplyLanguage(lang);
                var tag = lang == AppLanguage.EnUS ? "英文" : "中文";

                var w = new MainWindow();
                w.ShowPanelForTest("history");
                var page = FindByType(LayoutAndGetContent(w, 1120, 700), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                page!.SeedRowsForTest(12);
                w.UpdateLayoutForTest(1120, 700);
                PumpToLoaded();
                var grid = page.FindName("Grid") as DataGrid;
                sb.AppendLine($"历史页状态列（{tag}）：" + SnapFlat(grid, $"V45历史页状态列-{tag}.png", 240));

                /* 历史页整窗各出一张，目视「提示文字随语言切换」 */
                var hw = new MainWindow();
                hw.ShowPanelForTest("history");
                FindByType(LayoutAndGetContent(hw, 1120, 700), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault()!.SeedRowsForTest(12);
                hw.UpdateLayoutForTest(1120, 700);
                PumpToLoaded();
                bad |= RenderWindow("V45历史页" + tag + "自检.txt", $"V45历史页状态列整窗-{tag}.png",
                                    hw, 1120, 700, new string[0], 0, null);
            }

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            /* —— ④ 全选四情形：走可视树实取，不借内部命令 —— */
            var win = new MainWindow();
            for (var i = 0; i < 6; i++) NewRow(win, dir, $"全选特写{i + 1}.pdf");
            var wscope = LayoutAndGetContent(win, 1120, 700);
            var grid2 = win.FindName("Grid") as DataGrid;

            /* 取证全流程「从表头点击」（走表头自己的 Click 事件，与真人点鼠标同一条路径，不借按钮 Command） */
            var head = FindHeaderCheck(wscope);
            RaiseHeaderClick(head);
            win.UpdateLayoutForTest(1120, 700);
            wscope = RelayoutWindowRoot(win, 1120, 700);
            int lingering = RowCheckBoxes(grid2).Count(b => b.IsChecked != false);
            sb.AppendLine($"全取消后可视树未清除勾选框={lingering}：" + SnapFlat(grid2, $"V45全选清除后-行上√消失.png", 240));

            // If the relaid scope no longer yields the header, the search falls back to the
            // window's whole content.
            RaiseHeaderClick(FindHeaderCheck(wscope) ?? FindHeaderCheck(win.Content as FrameworkElement));
            win.UpdateLayoutForTest(1120, 700);
            sb.AppendLine($"再点全选后：" + SnapFlat(grid2, $"V45全选后-行上√在位.png", 240));

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception e) { sb.AppendLine("探针异常：" + e); bad |= 1; }

        var text = sb.ToString();
               // ok only picks the closing verdict sentence in the log; the method's return value
               // is still bad alone.
               bool ok = !text.Contains("失败") && bad == 0;
        text += "\r\n说明：按钮字色按主题分治（浅色回退 v4.2.5 旧观感深字、深色三批值零回退）——浅色那两张与 work\\批量打印助手.v4.2.5 的同位置渲染目视对照；历史页状态列中英各一张（英文界面不再出现中文成功/失败）；打印中两张证明滚动条仍可用（offset 真的变了）而行内四类控件已灰；全选两张特写证明全取消后行上 √ 立即消失；V4.5-5 监视文件夹页（F7）与其端到端取证已移出，不再出该页图。" +
                (ok ? " 判定：通过" : " 判定：以自检行与逐条数字为准（本段为出图记录）");
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true)); } catch { }
        return bad;
    }

    /// <summary>
    /// Returns the current settings.json text, or null when the file is missing or cannot be read.
    /// </summary>
    private static string? SnapshotCfg()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "settings.json");
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; }
    }

    /// <summary>
    /// A null snapshot means there was no file before, so the current one is deleted. Reloading
    /// afterwards brings the in-memory settings back in line with disk.
    /// </summary>
    private static void RestoreCfg(string? old)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "settings.json");
        try { if (old != null) File.WriteAllText(path, old); else if (File.Exists(path)) File.Delete(path); } catch { }
        try { SettingsService.Load(); } catch { }
    }

    /// <summary>
    /// Overwrites settings.json and reloads. Errors in either step are swallowed.
    /// </summary>
    private static void WriteCfg(string json)
    {
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"), json); } catch { }
        try { SettingsService.Load(); } catch { }
    }

    private static List<string> MonitorFeatureRemoved(StringBuilder sb)
    {
        var list = new List<string>();
        var asm = typeof(WpfTests).Assembly;

        /* ① 从程序集装配清单里直接核（不是 FindName 的否定） */
        var tPage = asm.GetType("BatchPrintCN.MonitorPage", false);
        var tSvc = asm.GetType("BatchPrintCN.MonitorService", false);
        var tEntry = asm.GetType("BatchPrintCN.MonitorEntry", false);
        var tEngine = asm.GetType("BatchPrintCN.MonitorEngine", false);
        sb.AppendLine($"— ① 程序集类型：MonitorPage={(tPage == null ? "无" : "仍在！")} MonitorEntry={(tEntry == null ? "无" : "仍在！")} MonitorEngine={(tEngine == null ? "无" : "仍在！")} MonitorService={(tSvc == null ? "无" : "仍在！")}");
        Check(list, "V4.7-1 监视类型已从程序集里彻底移除（IL 层 0 命中）",
              tPage == null && tSvc == null && tEntry == null && tEngine == null);
        // Uses an ordinal prefix match on the simple name, so any type whose name starts with
        // "Monitor" is caught, whatever its namespace.
        var monitorTypes = asm.GetTypes().Where(t => t.Name.StartsWith("Monitor", StringComparison.Ordinal))
                              .Select(t => t.Name).ToList();
        sb.AppendLine("— ② 程序集里 Monitor* 类型：" + (monitorTypes.Count == 0 ? "0 个" : string.Join(",", monitorTypes)));
        Check(list, "V4.7-1 程序集不含任何 Monitor* 类型（含 XAML 代码隐藏）", monitorTypes.Count == 0);

        /* ③ 导航：四项、顺序、SymbolIcon 没缺、没有残留的监视菜单项 */
        var win = new MainWindow();
        win.UpdateLayoutForTest(1120, 700);
        var nav = win.FindName("Nav") as NavigationView;
        // Without a Nav element the tag list is empty, so the joined order check compares ""
        // against the expected string and fails.
        var tags = nav == null ? new List<string?>()
            : nav.MenuItems.Cast<NavigationViewItem>().Select(i => i.Tag as string).ToList();
        int icons = nav == null ? 0 : nav.MenuItems.Cast<NavigationViewItem>().Count(i => i.Icon is Wpf.Ui.Controls.SymbolIcon);
        sb.AppendLine($"— ③ 导航顺序：{string.Join(" → ", tags)}（带图标 {icons}/{tags.Count}）");
        // Compares the exact joined order, so both an extra item and a reordering fail the check.
        Check(list, "V4.7-1 导航＝打印任务/历史/设置/关于 四项（监视文件夹项已移除）",
              string.Join(",", tags) == "print,history,settings,about");
        Check(list, "V4.7-1 四个导航项都带 SymbolIcon（图标体系不因拆项而缺）", icons == 4);
        Check(list, "V4.7-1 窗口里无 MonitorHost/PageMonitor 命名元素",
              win.FindName("MonitorHost") == null && win.FindName("PageMonitor") == null && win.FindName("NavMonitor") == null);
        // Visits each panel, ending on "print" so the window returns to the print panel. Each tag
        // maps to its host element.
        foreach (var tag in new[] { "settings", "about", "history", "print" })
        {
            win.ShowPanelForTest(tag);
            win.UpdateLayoutForTest(1120, 700);
            var host = win.FindName(tag == "print" ? "PrintPanel" : tag == "history" ? "HistoryHost"
                                                 : tag == "settings" ? "SettingsHost" : "AboutHost") as FrameworkElement;
            Check(list, $"V4.7-1 切到「{tag}」页：对应 Host 可见（四项切换链完整）",
                  host != null && host.Visibility == Visibility.Visible);
        }

        /* ④ 老 settings.json（带 MonitorEntries）读进来不崩；回写后字段已经没了 */
        var save = SnapshotCfg();
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"),
            "{\"Theme\":\"light\",\"MonitorEnabled\":true,\"MonitorEntries\":[{\"Path\":\"C:/tmp\",\"Enabled\":true}]}"); } catch { }
        bool loaded = true;
        try { SettingsService.Load(); } catch (Exception e) { loaded = false; sb.AppendLine("— ④ 读老设置异常：" + e.Message); }
        /* 回写：任何一个 Settings 写口会把内存里的 Settings 序列化出去 */
        string afterSave = "";
        // Flipping HistoryLimit between R100 and R200 is only a way to force a save; the value
        // written does not matter. If this throws, afterSave stays "".
        try { SettingsService.SetHistoryLimit(SettingsService.HistoryLimit == HistoryLimit.R100 ? HistoryLimit.R200 : HistoryLimit.R100); afterSave = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")); }
        catch (Exception e) { sb.AppendLine("— ④ 回写异常：" + e.Message); }
        sb.AppendLine($"— ④ 老 settings.json（含 MonitorEnabled/MonitorEntries）读取不崩={loaded}；回写后文件含 Monitor 字段={afterSave.Contains("Monitor")}");
        Check(list, "V4.7-1 老设置文件里的监视字段被忽略（读取不崩、回写不再带 Monitor）",
              loaded && !afterSave.Contains("Monitor"));
        // Restores the user's settings file and reloads it, whatever the check above found.
        RestoreCfg(save);

        /* ⑤ 资源失衡 = 0：英文有、中文没有 = 不会出现在这台机器语言下的残键；反之同理 */
        int zhMon = CountKeysWithPrefix("Localization/zh-CN.xaml", "s.Monitor");
        int enMon = CountKeysWithPrefix("Localization/en-US.xaml", "s.Monitor");
        int zhNav = CountKeysWithPrefix("Localization/zh-CN.xaml", "s.NavMonitor");
        int enNav = CountKeysWithPrefix("Localization/en-US.xaml", "s.NavMonitor");
        sb.AppendLine($"— ⑤ 资源键残留：zh s.Monitor*={zhMon} s.NavMonitor={zhNav}；en s.Monitor*={enMon} s.NavMonitor={enNav}");
        Check(list, "V4.7-1 中英两侧 0 个监视资源键（无死键）", zhMon == 0 && enMon == 0 && zhNav == 0 && enNav == 0);

        return list;
    }
}
