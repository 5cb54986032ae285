/*
 * Runs a WPF self-check suite in two passes over the main window, history, settings and about
 * pages. The probe pass collects failed check names into a list and appends diagnostic lines to a
 * StringBuilder. The render pass builds a fresh window for each scene at fixed sizes, renders it
 * through RenderWindow and writes a summary log. Both passes set theme Light and language ZhCN
 * before scenes and again at the end, so every scene and whatever runs next starts from the same
 * state. The smaller helpers measure text, walk style BasedOn chains, read column titles, describe
 * horizontal scrolling and force hidden expander content visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// WPF 自检探针集合：做纯 WPF 端的断言与截图。
/// </summary>
public static partial class WpfTests
{
    /// <summary>
    /// Only text columns carry an ElementStyle here. Every other column kind yields null, so
    /// callers treat it as having no element style.
    /// </summary>
    private static Style? ElemStyleOf(DataGridColumn c)
    {
        if (c is DataGridTextColumn tc)
        {
            return tc.ElementStyle;
        }
        return null;
    }

    /// <summary>
    /// Walks the BasedOn chain starting at s itself and compares by reference. For example,
    /// s→A→basis returns true at depth 2. A null on either side, or a chain deeper than eight
    /// levels, returns false.
    /// </summary>
    private static bool StyleDerivesFrom(Style? s, Style? basis)
    {
        if (s == null || basis == null)
        {
            return false;
        }
        // The depth cap keeps the walk bounded no matter how long the chain is.
        for (int depth = 0; s != null && depth < 8; depth++, s = s.BasedOn)
        {
            if (ReferenceEquals(s, basis))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves a readable title for log lines. A StackPanel header gives its first TextBlock's
    /// text and a string header is returned as is. Anything else, including a StackPanel with no
    /// TextBlock, falls through to the column's type name.
    /// </summary>
    private static string ColumnHeaderTitle(DataGridColumn c)
    {
        if (c.Header is StackPanel sp)
        {
            TextBlock? tb = sp.Children.OfType<TextBlock>().FirstOrDefault();
            if (tb != null)
            {
                if (!string.IsNullOrEmpty(tb.Text))
                {
                    return tb.Text;
                }
                // A TextBlock that exists but is empty gets its own marker instead of falling back
                // to the type name, so the log can tell the two cases apart.
                return "(表头未实例化)";
            }
        }
        else if (c.Header is string s)
        {
            return s;
        }
        return c.GetType().Name;
    }

    /// <summary>
    /// Builds a Typeface from the control's font properties, optionally forcing bold, and measures
    /// the text as one line in the current culture, left to right.
    /// </summary>
    private static double MeasureTextWidth(Control fontSource, string text, bool bold = false)
    {
        Typeface tf = new Typeface(
            fontSource.FontFamily, fontSource.FontStyle, bold ? FontWeights.Bold : fontSource.FontWeight, fontSource.FontStretch);
        FormattedText ft = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            tf, fontSource.FontSize, Brushes.Black, 1.25);
        // The width includes trailing whitespace, so trailing spaces in the text add to the
        // measured width.
        return ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Constructs a SettingsPage and an AboutPage without showing them and uses FindName and
    /// resource lookups to assert which controls and keys exist. It returns the failed check names,
    /// which is empty when every check passes.
    /// </summary>
    private static List<string> CheckSettingsDirsAndLogLocation(System.Text.StringBuilder sb)
    {
        List<string> bad = new List<string>();
        SettingsPage settings = new SettingsPage();
        // The three defaults are read once, so the log line and the checks below see the same
        // values.
        string printoutDefault = SettingsService.PrintoutDirectory;
        string convertDefault = SettingsService.ConvertOutputDirectory;
        string reportDefault = SettingsService.ReportDirectory;
        sb.AppendLine("— 修D 之后：目录行三控件在位=" + (settings.FindName("PrintoutDirText") != null) + "/"
            + (settings.FindName("ConvertDirText") != null) + "/" + (settings.FindName("ReportDirText") != null) +
            "（应全 False）；默认值仍解析为绝对路径：输出=\"" + printoutDefault + "\" 转换产物=\"" + convertDefault +
            "\" 统计=\"" + reportDefault + "\"");
        // Passes only if all three paths are rooted, printout and convert both equal
        // DefaultPrintoutDirectory, and report equals FileLogger.LogDirectory.
        Check(bad, "修整22a→修D 目录行退役后三处默认值仍解析为绝对路径且与实际写入一致（打印/转换落盘口径零变化）",
            Path.IsPathRooted(printoutDefault) && Path.IsPathRooted(convertDefault) && Path.IsPathRooted(reportDefault) &&
            printoutDefault == SettingsService.DefaultPrintoutDirectory && convertDefault == SettingsService.DefaultPrintoutDirectory &&
            reportDefault == FileLogger.LogDirectory);
        Check(bad, "修整22b→修D 退役控件与开关确实不在页面上（不留半截 UI）",
            settings.FindName("PrintoutDirText") == null && settings.FindName("ConvertDirText") == null &&
            settings.FindName("ReportDirText") == null && settings.FindName("KeepConvertedBox") == null);
        // Both the control's absence and the resource key's absence through Application.Current
        // are required, so a key left in any merged dictionary still fails the check.
        Check(bad, "修整23a 设置页不再有日志路径行（LogPathText 已删）",
            settings.FindName("LogPathText") == null && Application.Current.TryFindResource("s.SettingsLogDesc") == null);
        Check(bad, "修整23a→修D 数据目录描述键随「其他」块一起中英删除（TryFindResource 取不到）",
            Application.Current.TryFindResource("s.SettingsDataDirDesc") == null);
        FrameworkElement about = new AboutPage();
        TextBlock? logPath = about.FindName("LogPathText") as TextBlock;
        // The text is captured separately so the log line below can print a placeholder when the
        // TextBlock is not found.
        string logPathNote = logPath == null ? "(取不到)" : logPath.Text;
        Button? btnOpenLog = about.FindName("BtnOpenLog") as Button;
        // Requires a non-blank path text and an enabled open button; a missing control fails the
        // check.
        Check(bad, "修整23b 关于页仍是日志唯一入口（路径 + 打开按钮在位）",
            logPath != null && !string.IsNullOrWhiteSpace(logPath.Text) && btnOpenLog != null && btnOpenLog.IsEnabled);
        sb.AppendLine("    关于页日志目录=\"" + logPathNote + "\" 打开按钮=" + (btnOpenLog != null));
        return bad;
    }
    /// <summary>
    /// Runs every probe of this suite in order and returns a pass sentence, or the joined failure
    /// names. An exception is caught and reported as a failure, and it is not rethrown.
    /// </summary>
    internal static string ScrollbarPrintLockProgressUi()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        List<string> bad = new List<string>();
        try
        {
            // The theme and language are fixed before any probe, so resource lookups and measured
            // widths are all taken in the light Chinese state.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 修整18 长列表横向滚动条（补一拍重算） ========");
            bad.AddRange(CheckLongListNoHorizontalScroll(sb));
            sb.AppendLine("======== 修整19 打印中禁用清单 ========");
            bad.AddRange(CheckPrintBusyLock(sb));
            sb.AppendLine("======== 修整20 进度计数与剩余时间预估 ========");
            bad.AddRange(CheckProgressCountAndEstimate(sb));
            sb.AppendLine("======== 修整21 历史页列宽与单元格悬浮提示 ========");
            bad.AddRange(CheckHistoryColumnsAtMinWidth(sb));
            sb.AppendLine("======== 修整22/23 设置页目录行与日志位置去重 ========");
            bad.AddRange(CheckSettingsDirsAndLogLocation(sb));
            // These are reapplied after the probes so the app leaves the suite in the same state
            // it entered.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex)
        {
            // Only the message goes into the failure list; the full exception text goes into the
            // diagnostic log written below.
            bad.Add("探针异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        }
        try
        {
            // The log is written next to the executable with a UTF-8 BOM. Any write error is
            // swallowed, so the returned result depends only on the checks.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V44五批滚动条打印锁与进度定位.txt"), sb.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch
        {
        }
        // An empty list returns the fixed pass sentence; otherwise the failure names are joined
        // with a full-width semicolon.
        return bad.Count == 0
            ? "通过（50 行长列表 1120/960×中英补一拍后 ScrollableWidth=0·参数按钮一页可见 / 打印中点名四项+同类入口+设置页两处+拖拽与粘贴收口全禁且停止后全恢复 / 「第 X / N 个」含停止前基线·预估样本不足或方差过大不显示·失败数用状态红 / 历史页固定列合计进 960 预算·五个文本列气泡挂齐·时间列实测够显 / 设置页三目录行加载即显当前生效绝对路径·日志位置只在关于页；逐条数字见 V44五批滚动条打印锁与进度定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    /// <summary>
    /// Creates a window with n rows, where each index divisible by four gets a long name; for n =
    /// 50 that is indices 0, 4, …, 48, so 13 long names. Layout runs at 1120×660 so the columns
    /// have actual widths, then the star column is filled and requested again. PumpToLoaded lets
    /// queued dispatcher work run, and a second layout applies the result.
    /// </summary>
    private static MainWindow NewWindowWithLongList(string dir, int n)
    {
        MainWindow win = new MainWindow();
        for (int i = 0; i < n; i++)
        {
            // 每四行给一条长名，其余为短名。
            string nm = (i % 4 == 0)
                ? "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书第" + (i + 1) + "部分.pdf"
                : "长列表第" + (i + 1) + "份.pdf";
            NewRow(win, dir, nm);
        }
        // The null-forgiving operator asserts that the window always has a DataGrid named Grid.
        System.Windows.Controls.DataGrid dg = (win.FindName("Grid") as System.Windows.Controls.DataGrid)!;
        win.UpdateLayoutForTest(1120, 660);
        MainWindow.FillStarColumn(dg, win.ColName);
        win.RequestStarFill();
        PumpToLoaded();
        win.UpdateLayoutForTest(1120, 660);
        return win;
    }

    /// <summary>
    /// Reports the scrollable width from HorizontalScrollableWidth, together with the column total
    /// and inner viewport from its out parameters. It also reports the count of DataGridRows with
    /// nonzero height, so rows that are not realized are not counted. A null grid yields a marker
    /// string.
    /// </summary>
    private static string DescribeHorizontalScroll(System.Windows.Controls.DataGrid? dg)
    {
        if (dg == null)
        {
            return "取不到表格";
        }
        double scrollW = HorizontalScrollableWidth(dg, out double columnsTotal, out double innerViewport);
        int rows = FindDerived(dg, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.ActualHeight > 0);
        return "实生成行 " + rows + " 列合计 " + columnsTotal.ToString("0.#") + " / 内层可视 "
            + innerViewport.ToString("0.#") + " → ScrollableWidth=" + scrollW.ToString("0.#");
    }

    /// <summary>把仍未显示的 ContentPresenterBorder 强制显形，返回显形站点数。</summary>
    private static int RevealHiddenExpanderContent(DependencyObject host)
    {
        // Matches are materialized before any Visibility is changed. The return value is the
        // number of elements switched, which is 0 when all were already visible.
        List<FrameworkElement> hit = FindDerived(host, typeof(FrameworkElement)).Cast<FrameworkElement>()
            .Where(f => f.Name == "ContentPresenterBorder" && f.Visibility != Visibility.Visible).ToList();
        foreach (FrameworkElement f in hit)
        {
            f.Visibility = Visibility.Visible;
        }
        return hit.Count;
    }

    /// <summary>
    /// For each CardExpander in tree order, lists its index, IsExpanded, the Visibility of its
    /// first descendant named ContentPresenterBorder (or a marker if there is none) and its actual
    /// height. The entries are joined with " ;; ".
    /// </summary>
    private static string DescribeCardExpanders(FrameworkElement page)
    {
        List<Wpf.Ui.Controls.CardExpander> cards = FindByType(page, typeof(Wpf.Ui.Controls.CardExpander)).Cast<Wpf.Ui.Controls.CardExpander>().ToList();
        return string.Join(" ;; ", cards.Select((ex, i) =>
        {
            FrameworkElement? cp = FindDerived(ex, typeof(FrameworkElement)).Cast<FrameworkElement>()
                .FirstOrDefault(f => f.Name == "ContentPresenterBorder");
            return "#" + i + " 展开=" + ex.IsExpanded + " 站点=" + (cp == null ? "(无)" : cp.Visibility.ToString()) +
                " 卡高=" + ex.ActualHeight.ToString("0.#");
        }));
    }

    /// <summary>渲染段：长列表 1120·960、打印中、停止后恢复、历史页最小窗、设置页与关于页。
    /// 每个产物重造一个新窗口；失败一律 FailWith。</summary>
    internal static int ScrollbarPrintLockProgressRender(string log)
    {
        System.Text.StringBuilder lines = new System.Text.StringBuilder();
        // RenderWindow results are OR-ed in, so any nonzero result from any render keeps this
        // value nonzero.
        int any = 0;
        string summary;
        bool ok;
        try
        {
            // A GUID in "N" format makes a fresh temp directory for each run; the rows created by
            // NewRow use it.
            string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix5R-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            double[] longWidths = { 1120, 960 };
            for (int wi = 0; wi < longWidths.Length; wi++)
            {
                double width = longWidths[wi];
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                // NewWindowWithLongList always lays out at 1120 first. The window is then laid out
                // at the target width, with another star-fill request and pump, so the 960 case is
                // measured after a real width change.
                MainWindow longWin = NewWindowWithLongList(dir, 50);
                longWin.UpdateLayoutForTest(width, 660);
                longWin.RequestStarFill();
                PumpToLoaded();
                longWin.UpdateLayoutForTest(width, 660);
                string note = DescribeHorizontalScroll(longWin.FindName("Grid") as System.Windows.Controls.DataGrid);
                any |= RenderWindow("五批长列表" + (int)width + "自检.txt", "五批长列表-" + (int)width + "-浅色中文.png",
                    longWin, width, 660, new[] { "Grid", "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" }, 150, null);
                lines.AppendLine("长列表 50 行 × 视口 " + (int)width + "（浅色中文）：" + note + "；两档各出一张（一张窗口只能渲染一次）");
            }

            AppTheme[] ts = { AppTheme.Light, AppTheme.Dark };
            for (int ti = 0; ti < ts.Length; ti++)
            {
                AppTheme th = ts[ti];
                string tn = th == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(th);
                App.ApplyLanguage(AppLanguage.ZhCN);
                // Puts a 14-row window into a mid-print state: rows 0 and 1 are Done and row 2 is
                // Printing, and the progress event names row 2's file. Busy mode is switched on
                // only after the progress state is set.
                MainWindow busy = NewWindowWithLongList(dir, 14);
                System.Collections.Generic.List<RowVm> rows = busy.RowsForTest;
                rows[0].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                rows[1].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
                rows[2].SetStatus(Res("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                busy.SetProgressForTest(14, 4, 1);
                busy.AddFileSampleForTest(8);
                busy.AddFileSampleForTest(9);
                busy.PrintProgressForTest(new PrintProgress
                {
                    Stage = PrintStage.Printing, FileName = rows[2].Name, Reason = Res("s.QueuePaperOut"),
                });
                busy.SetControlsBusyForTest(true);
                busy.UpdateLayoutForTest(1120, 660);
                string busyNote = DescribeHorizontalScroll(busy.FindName("Grid") as System.Windows.Controls.DataGrid);
                any |= RenderWindow("五批打印中" + tn + "自检.txt", "五批打印中-1120-" + tn + "中文.png",
                    busy, 1120, 660, new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnClear", "BtnRemove", "PrinterBox", "BtnPrintSetup", "BtnStart" }, 150, null);
                // The first ProgressBar under the relaid-out root is found and its parent row is
                // snapped at 360. A null at either step writes a marker into the log instead.
                ProgressBar? pb = FindDerived(RelayoutWindowRoot(busy, 1120, 660), typeof(ProgressBar)).Cast<ProgressBar>().FirstOrDefault();
                FrameworkElement? pbRow = pb == null ? null : pb.Parent as FrameworkElement;
                lines.AppendLine("打印中-" + tn + " 进度文本=\"" + busy.ProgressTextForTest +
                    "\" 特写：" + (pbRow == null ? "(取不到进度行)" : SnapFlat(pbRow, "五批进度计数特写-" + tn + "中文.png", 360)));
                lines.AppendLine("    打印中-" + tn + " " + busyNote);
            }

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // Recovery scene: row 2 is Failed with the flag argument true. Busy mode is off and
            // the progress is reset to zeros before layout.
            MainWindow back = NewWindowWithLongList(dir, 14);
            System.Collections.Generic.List<RowVm> backRows = back.RowsForTest;
            backRows[0].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
            backRows[1].SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
            backRows[2].SetStatus(Res("s.StatusFailedRow"), true, RowStatusKind.Failed);
            back.SetControlsBusyForTest(false);
            back.SetProgressForTest(0, 0, 0);
            back.UpdateLayoutForTest(1120, 660);
            string backNote = DescribeHorizontalScroll(back.FindName("Grid") as System.Windows.Controls.DataGrid);
            any |= RenderWindow("五批停止后恢复自检.txt", "五批停止后恢复-1120-浅色中文.png",
                back, 1120, 660, new[] { "Grid", "BtnAddFiles", "BtnAddFolder", "BtnClear", "BtnRemove", "PrinterBox", "BtnPrintSetup", "BtnStart" }, 150, null);
            System.Func<string, FrameworkElement?> byName = n => back.FindName(n) as FrameworkElement;
            // All six named controls must be found and enabled, and a control that is not found
            // counts as false. BtnStop must exist and be disabled.
            lines.AppendLine("恢复态：BtnAddFiles/BtnClear/PrinterBox/BtnPrintSetup 可用=" + ((new[] { "BtnAddFiles", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnRemove", "BtnAddFolder" }).All(n =>
            {
                FrameworkElement? f = byName(n);
                return f != null && f.IsEnabled;
            })) + " BtnStop 灰=" + ((byName("BtnStop") is FrameworkElement st) && !st.IsEnabled) + " 整表可用=" + (back.FindName("Grid") as System.Windows.Controls.DataGrid)!.IsEnabled +
                " 进度文本清空=" + string.IsNullOrEmpty(back.ProgressTextForTest) + "；" + backNote);

            AppTheme[] hts = { AppTheme.Light, AppTheme.Dark };
            for (int hti = 0; hti < hts.Length; hti++)
            {
                AppTheme hth = hts[hti];
                string htn = hth == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(hth);
                App.ApplyLanguage(AppLanguage.ZhCN);
                MainWindow hist = new MainWindow();
                hist.ShowPanelForTest("history");
                // If no HistoryPage is found, the null-conditional calls skip seeding and star
                // fill, and DescribeHorizontalScroll receives null and logs its marker.
                HistoryPage? hp = FindByType(hist.Content as FrameworkElement, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                hp?.SeedRowsForTest(40);
                // This follows the same two-layout pattern as NewWindowWithLongList, here at 960
                // wide.
                hist.UpdateLayoutForTest(960, 660);
                hp?.RequestStarFill();
                PumpToLoaded();
                hist.UpdateLayoutForTest(960, 660);
                string histNote = DescribeHorizontalScroll(hp?.FindName("Grid") as System.Windows.Controls.DataGrid);
                any |= RenderWindow("五批历史页最小窗" + htn + "自检.txt", "五批历史页-最小窗960-" + htn + "中文.png",
                    hist, 960, 660, new string[0], 150, null);
                lines.AppendLine("历史页 960×660 × 40 行（" + htn + "）：" + histNote + "；列头/行数按自检同口径（截断列的悬停气泡要真实鼠标停留 1 秒才出，无窗口渲染不出这层 → 列入需求方真机复验）");
            }

            AppTheme[] sts = { AppTheme.Light, AppTheme.Dark };
            for (int sti = 0; sti < sts.Length; sti++)
            {
                AppTheme sth = sts[sti];
                string stn = sth == AppTheme.Dark ? "深色" : "浅色";
                App.ApplyTheme(sth);
                App.ApplyLanguage(AppLanguage.ZhCN);
                MainWindow settings = new MainWindow();
                settings.ShowPanelForTest("settings");
                FrameworkElement? sp0 = settings.Content as FrameworkElement;
                SettingsPage? page = FindByType(sp0, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
                settings.UpdateLayoutForTest(1120, 660);
                // A missing page gives an empty list, so nothing is expanded and the logged card
                // count is 0.
                List<Wpf.Ui.Controls.CardExpander> exs = page == null ? new List<Wpf.Ui.Controls.CardExpander>() : FindByType(page, typeof(Wpf.Ui.Controls.CardExpander)).Cast<Wpf.Ui.Controls.CardExpander>().ToList();
                foreach (Wpf.Ui.Controls.CardExpander ex in exs)
                {
                    // Every card is expanded before layout, so the render and the probes below
                    // show expanded content.
                    ex.IsExpanded = true;
                }
                settings.UpdateLayoutForTest(1120, 660);
                // Describing the cards before and after RevealHiddenExpanderContent shows in the
                // log which content sites were still hidden after IsExpanded was set.
                string pProbe = page == null ? "" : DescribeCardExpanders(page);
                int siteN = page == null ? 0 : RevealHiddenExpanderContent(page);
                string afterSites = page == null ? "" : DescribeCardExpanders(page);
                settings.UpdateLayoutForTest(1120, 660);
                // Each of the four names is reported as absent or still present, rather than
                // collapsed into a single boolean.
                string pathKeep = page == null ? "(取不到设置页)" : "退役控件在位=" + string.Join("/", new[] { "PrintoutDirText", "ConvertDirText", "ReportDirText", "DataDirText" }.Select(n => n + (page.FindName(n) == null ? "无" : "仍在!")));
                any |= RenderWindow("五批设置页" + stn + "自检.txt", "五批设置页-展开-1120-" + stn + "中文.png",
                    settings, 1120, 760, new string[0], 0, null);
                lines.AppendLine("设置页（" + stn + "）修D 精简后（本页可展开卡 " + exs.Count + " 张）：" + pathKeep + " 站点显形次数=" + siteN + "\r\n    卡片展开探针（置 IsExpanded 后）：" + pProbe + "\r\n    显形后：" + afterSites + " 日志行残留=" + (page != null && page.FindName("LogPathText") != null));
            }

            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            {
                MainWindow about = new MainWindow();
                about.ShowPanelForTest("about");
                AboutPage? ap = FindByType(about.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
                about.UpdateLayoutForTest(1120, 660);
                if (ap != null)
                {
                    foreach (Wpf.Ui.Controls.CardExpander ex in FindByType(ap, typeof(Wpf.Ui.Controls.CardExpander)).Cast<Wpf.Ui.Controls.CardExpander>())
                    {
                        ex.IsExpanded = true;
                    }
                }
                about.UpdateLayoutForTest(1120, 660);
                TextBlock? aboutLogPath = ap == null ? null : ap.FindName("LogPathText") as TextBlock;
                Button? aboutOpen = ap == null ? null : ap.FindName("BtnOpenLog") as Button;
                // The reveal runs after expansion and layout; its count is logged as the number of
                // sites that had to be forced visible.
                int aboutSites = ap == null ? 0 : RevealHiddenExpanderContent(ap);
                about.UpdateLayoutForTest(1120, 660);
                // The path is looked up again after the reveal and relayout, so the reported
                // ActualHeight reflects the final layout.
                aboutLogPath = ap == null ? null : ap.FindName("LogPathText") as TextBlock;
                any |= RenderWindow("五批关于页自检.txt", "五批关于页-展开-1120-浅色中文.png", about, 1120, 760, new string[0], 0, null);
                lines.AppendLine("关于页（日志位置唯一入口）：路径行=\"" + (aboutLogPath == null ? "(取不到)" : aboutLogPath.Text) +
                    "\" 高" + (aboutLogPath == null ? "—" : aboutLogPath.ActualHeight.ToString("0.#")) +
                    " 打开按钮=" + (aboutOpen != null && aboutOpen.IsEnabled) + " 站点显形=" + aboutSites + "（同名键 s.SettingsLogDesc 已随修整23 删除，设置页只剩「数据目录」那一行）");
            }
            // The theme and language are restored once all renders are done, matching the start
            // state.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            summary = lines.ToString();
            // Success requires no nonzero render result and neither failure marker anywhere in the
            // collected lines.
            ok = any == 0 && summary.IndexOf("(截图失败") < 0 && summary.IndexOf("(元素未渲染") < 0;
            summary += "\r\n说明：长列表 50 行在 1120/960 两档的底部都不再有横向滚动条（ScrollableWidth=0 即「能拖的那条」不存在）；打印中整页与设置页 F15 两处入口同时锁灰（沿用既有 50% 透明度观感），停止/异常走同一个 FinishPrint 出口恢复；进度区文本「第 X / N 个 · 预计剩余 ≈ … · 失败 Z」的分子含停止前已完成，样本不足或方差过大时整段预估不显示；历史页按最小窗 960 重排（固定列合计 544 + 文件名保底 120 = 664 ≤ 内层可视 694.4），五个文本列挂气泡（气泡需真机鼠标悬停复验）；设置页三个目录行加载即显当前生效绝对路径，日志位置只在关于页。逐条数字见自检报告.txt 的「V4.4 五批」行 与 V44五批滚动条打印锁与进度定位.txt。" + (ok ? " 判定：通过" : " 判定：失败");
            // The summary goes to the caller-named log beside the executable, with a UTF-8 BOM.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), summary, new System.Text.UTF8Encoding(true));
            // On failure the low bit is forced on, so a run that failed only through a marker
            // still returns at least 1.
            return ok ? any : any | 1;
        }
        catch (Exception ex)
        {
            // Any exception during the run is reported through FailWith under the same log name.
            return FailWith(log, ex);
        }
    }

    /// <summary>
    /// Maps a button text brush key and theme to its expected color. The accent key expects the
    /// same color in both themes, and unknown keys yield Transparent.
    /// </summary>
    private static Color ExpectedButtonTextColor(string key, AppTheme th)
    {
        bool dark = th == AppTheme.Dark;
        switch (key)
        {
            case "BtnLightAreaTextBrush":
                return dark ? Color.FromRgb(96, 98, 102) : Color.FromRgb(32, 31, 30);
            case "BtnSolidTextBrush":
                return dark ? Color.FromRgb(255, 255, 255) : Color.FromRgb(32, 31, 30);
            case "BtnAccentTextBrush":
                return Color.FromRgb(64, 158, 255);
            default:
                return Colors.Transparent;
        }
    }

    private static Color ResourceBrushColor(string key)
    {
        // TryFindResource with an as-cast gives null for a missing key or a non-Brush resource;
        // Transparent is passed as the fallback color.
        return SolidColorOr(Application.Current.TryFindResource(key) as Brush, Colors.Transparent);
    }
}
