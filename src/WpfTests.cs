/*
 * Times a self-test gate, reports its outcome on the console, and holds two self-test checks.
 * BeginGate resets the shared segment list and stopwatch and arms a one-shot watchdog. Mark, Phase
 * and PhaseCode time segments through Record, which also updates the last-finished segment and the
 * baseline for the next Mark. FinishGate and the watchdog race on _gateDone with a
 * compare-exchange, and only the winner prints the result and timings and calls Environment.Exit.
 * TemplateApplySmoke round-trips a print template through the store and the settings panel, and
 * TestSearchFilter checks history search on three fixed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using BatchPrintCN.Core;
using WpfUi = Wpf.Ui;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // ===== 自检门禁 15 分钟计时 =====
    // 每段完成即登记（名称＋耗时秒），看门狗超时输出「最后完成段」——哪一段挂了一眼定位
    private static long _lastMark;
    // volatile：工作线程写、看门狗定时器线程读，须 C# 语义级 happens-before。
    private static volatile string? _lastSegment;

    /// <summary>
    /// Watchdog limit in seconds; the timer's due time is this times 1000, so 900000 ms.
    /// </summary>
    internal const int GateWatchdogSeconds = 900;
    /// <summary>
    /// Exit code the watchdog passes to Environment.Exit when the limit is reached.
    /// </summary>
    internal const int GateTimeoutExitCode = 8;
    private static System.Threading.Timer? _watchdog;
    /// <summary>
    /// 0 while the gate is open, 1 once it has a result; only changed through Interlocked so
    /// exactly one of the watchdog and FinishGate reports and exits.
    /// </summary>
    private static int _gateDone;

    /// <summary>
    /// Call before any Mark or Phase so the stopwatch and the Mark baseline both start at zero;
    /// calling it again drops the earlier watchdog before arming a new one.
    /// </summary>
    private static void BeginGate(string mode)
    {
        _gateMode = mode;
        _lastSegment = null;
        _phaseMs.Clear();
        _gateWatch.Restart();
        _lastMark = 0;
        Interlocked.Exchange(ref _gateDone, 0);
        DisposeWatchdog();
        // A period of Timeout.Infinite makes the timer fire once, on a thread-pool thread, while
        // the worker thread may still be running.
        _watchdog = new System.Threading.Timer(_ =>
        {
            if (Interlocked.CompareExchange(ref _gateDone, 1, 0) != 0) return; // 已正常定论，本定时器作废
            WriteConsole($"[selftest/{_gateMode}] result=TIMEOUT elapsed={Sec(_gateWatch.ElapsedMilliseconds)} exit={GateTimeoutExitCode} limit={GateWatchdogSeconds}s");
            WriteConsole($"  最后完成段：{_lastSegment ?? "（一段都没登记完）"}");
            WriteConsole($"  {GateTimings()}");
            // Exiting from the timer thread ends the process even if the stuck segment never
            // returns.
            Environment.Exit(GateTimeoutExitCode);
        }, null, GateWatchdogSeconds * 1000, Timeout.Infinite);
    }

    /// <summary>
    /// Clears the field before disposing, so a second call finds null and does nothing; exceptions
    /// from Dispose are ignored.
    /// </summary>
    private static void DisposeWatchdog()
    {
        try { var w = _watchdog; _watchdog = null; w?.Dispose(); } catch { }
    }

    // 「分秒写全」：一律 x.xs（0.4s，不写 0.43s）
    private static string Sec(long ms) => (ms / 1000.0).ToString("0.0") + "s";

    /// <summary>登记自上一个登记点以来的耗时。</summary>
    private static void Mark(string name) => Record(name, _gateWatch.ElapsedMilliseconds - _lastMark);

    /// <summary>执行一段并登记其耗时，返回该段结果。</summary>
    private static string Phase(string name, Func<string> body)
    {
        // Phase times only the body, whatever ran since the last Mark.
        var start = _gateWatch.ElapsedMilliseconds;
        var r = body();
        Record(name, _gateWatch.ElapsedMilliseconds - start);
        return r;
    }

    private static int PhaseCode(string name, Func<int> body)
    {
        var start = _gateWatch.ElapsedMilliseconds;
        var r = body();
        Record(name, _gateWatch.ElapsedMilliseconds - start);
        return r;
    }

    /// <summary>
    /// Stores the segment as text, for example name "扫描" with 430 ms becomes "扫描＝0.4s"; that same
    /// text is reported by the watchdog as the last finished segment.
    /// </summary>
    private static void Record(string name, long ms)
    {
        var s = name + "＝" + Sec(ms);
        _phaseMs.Add(s);
        _lastSegment = s;
        // 凡 Mark/Phase 即登记：结束时刷 _lastMark，避免下一 Mark 把已登记的耗时重复计入。
        _lastMark = _gateWatch.ElapsedMilliseconds;
    }

    /// <summary>耗时摘要中列出的最长阶段数（按耗时降序）。</summary>
    private const int TimingTopCount = 12;

    /// <summary>
    /// Sorting reads the seconds back out of each entry, from the text after the last '＝' with the
    /// trailing 's' removed, so "打印＝12.3s" sorts as 12.3; entries that fail to parse sort as -1,
    /// after all timed ones, and only the first TimingTopCount are kept.
    /// </summary>
    internal static string GateTimings()
    {
        var top = _phaseMs
            .OrderByDescending(s =>
            {
                var i = s.LastIndexOf('＝');
                return i < 0 || !double.TryParse(s[(i + 1)..].TrimEnd('s'), out var v) ? -1.0 : v;
            })
            .Take(TimingTopCount).ToArray();
        // The total is the whole gate time, which can exceed the sum of the listed top segments
        // because at most TimingTopCount entries are shown.
        return $"阶段耗时 Top{top.Length}（本轮门禁合计 {Sec(_gateWatch.ElapsedMilliseconds)}，共 {_phaseMs.Count} 段）：" + string.Join("　", top);
    }

    /// <summary>完整阶段序列（按执行顺序）。</summary>
    private static string GateTimingsFull() =>
        $"合计 {Sec(_gateWatch.ElapsedMilliseconds)}（{_phaseMs.Count} 段，执行顺序）：" + string.Join("　", _phaseMs);

    /// <summary>门禁唯一出口：一次定论＋强制退出。Environment.Exit 不等 Dispose，须先 TrayIcon.Dispose 释托盘。</summary>
    internal static void FinishGate(string mode, int code)
    {
        // If the watchdog has already fired, or FinishGate ran before, this call returns without
        // printing or exiting.
        if (Interlocked.CompareExchange(ref _gateDone, 1, 0) != 0) return;
        DisposeWatchdog();
        try { TrayIcon.Dispose(); } catch { }
        // Writes the ASCII summary, then the Chinese one, then the timing summary, each flushed
        // before the process exits.
        WriteConsole(GateAsciiLine(mode, code));
        WriteConsole(GateResultLine(mode, code));
        WriteConsole($"  {GateTimings()}");
        Environment.Exit(code);
    }

    /// <summary>结果＋用时＋退出码＋阶段数；全 ASCII。</summary>
    internal static string GateAsciiLine(string mode, int code) =>
        $"[selftest/{mode}] result={(code == 0 ? "PASS" : "FAIL")} elapsed={Sec(_gateWatch.ElapsedMilliseconds)} exit={code} segments={_phaseMs.Count}";

    internal static string GateResultLine(string mode, int code) =>
        $"[自检/{mode}] {(code == 0 ? "结果=通过" : "结果=失败")} 用时={Sec(_gateWatch.ElapsedMilliseconds)} 退出码={code}";

    /// <summary>
    /// Flushing each line gets the output out before Environment.Exit; write errors are ignored so
    /// reporting cannot throw out of the gate.
    /// </summary>
    private static void WriteConsole(string text)
    {
        try
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
        catch { }
    }

    // ===== 布局尺寸回归：设计画板 1260×900 =====
    private const double DesignW = 1260;
    private const double DesignH = 900;

    private const string WordMainNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private const string ExpectedClosePromptBodyZh = "关闭窗口后，程序将最小化到系统托盘继续运行，还是完全退出？";
    private const string ExpectedClosePromptBodyEn = "After closing this window, minimize the program to the system tray and keep it running, or quit completely?";

    /// <summary>模板存取与套用冒烟：存一份非默认参数的模板，在打印设置弹窗中选中后逐项核对，再验证手动改动后回到未选，最后清理。</summary>
    private static string TemplateApplySmoke()
    {
        // An eight-character GUID suffix gives each run its own template name, so an existing
        // template of the user's is not overwritten or deleted.
        var name = "自检模板-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            var saved = new PrintOptions
            {
                Duplex = DuplexMode.ShortEdge,
                Orientation = OrientationMode.Landscape,
                Color = ColorMode.Grayscale,
                Paper = System.Drawing.Printing.PaperKind.Legal,
                PaperDisplayName = "Legal",
                FitToPage = false,
                ScalePercent = 150,
                PagesPerSheet = 9,
                PageParity = PageParityMode.Odd,
                PaperSourceName = "手动送纸",
                Booklet = true,
            };
            saved.Scale = ScaleMode.Custom;
            SqliteStore.SaveTemplate(name, saved);
            // Reloading from the store confirms the save reached the database before the panel is
            // involved.
            if (!SqliteStore.LoadTemplates().Any(t => t.Item1 == name))
                return "失败：存的模板读不回来";

            // The panel starts from default options, so every matching value below must come from
            // the template.
            var panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            if (panel.FindName("TemplateBox") is not ComboBox templateBox)
                return "失败：弹窗无模板下拉";

            // The dropdown items are matched as plain name strings.
            var index = templateBox.Items.IndexOf(name);
            if (index < 0)
                return "失败：模板未列进下拉";

            // Setting SelectedIndex is what applies the template; the panel then reports the
            // applied name and the collected options.
            templateBox.SelectedIndex = index;
            if (panel.AppliedTemplateForTest != name)
                return "失败：选中后未记录模板名";

            var got = panel.CollectedForTest;
            // Twelve fields are compared, the count named in the pass message.
            if (got.Duplex != saved.Duplex
                || got.Orientation != saved.Orientation
                || got.Color != saved.Color
                || got.Paper != saved.Paper
                || got.PaperDisplayName != saved.PaperDisplayName
                || got.FitToPage != saved.FitToPage
                || got.ScalePercent != saved.ScalePercent
                || got.PagesPerSheet != saved.PagesPerSheet
                || got.PageParity != saved.PageParity
                || got.PaperSourceName != saved.PaperSourceName
                || got.Booklet != saved.Booklet
                || got.EffectiveScale != saved.EffectiveScale)
            {
                return $"失败：套用后控件值不一致（{got.Duplex}/{got.PaperDisplayName}/{got.ScalePercent}/{got.PagesPerSheet}/{got.PageParity}/{got.PaperSourceName}/{got.Booklet}/{got.EffectiveScale}）";
            }

            // When the panel has no PaperBox, the manual-change check is skipped and the test goes
            // on to cleanup.
            if (panel.FindName("PaperBox") is ComboBox paperBox)
            {
                // Picking the first paper counts as a manual edit, after which the panel must
                // forget the template and the dropdown must show no selection.
                paperBox.SelectedIndex = 0;
                if (panel.AppliedTemplateForTest != null)
                    return "失败：手动改动后模板未回未选";
                if (templateBox.SelectedIndex >= 0)
                    return "失败：手动改动后下拉未清空";
            }

            // Deleting and then reloading checks that the template is really gone.
            SqliteStore.DeleteTemplate(name);
            return SqliteStore.LoadTemplates().Any(t => t.Item1 == name)
                ? "失败：自检模板未删净"
                : "通过（含 F6 新字段 12 项参数套用一致 / 手动改动回未选 / 自检模板已清理）";
        }
        catch (Exception ex)
        {
            // Cleanup errors are ignored so the original exception message is what gets returned.
            try { SqliteStore.DeleteTemplate(name); } catch { }
            return "失败：" + ex.Message;
        }
        // The test template is removed also when a check above returns its failure early.
        finally { try { SqliteStore.DeleteTemplate(name); } catch { } }
    }

    /// <summary>历史搜索：按文件名、按文件夹各命中一条，空关键字全部命中。</summary>
    private static bool TestSearchFilter()
    {
        // The third row has a null Folder, so the empty keyword also covers a row with no folder.
        var rows = new List<SqliteStore.HistoryRow>
        {
            new SqliteStore.HistoryRow { Name = "季度报告.docx", Folder = "C:\\docs\\2026" },
            new SqliteStore.HistoryRow { Name = "预算表.xlsx", Folder = "C:\\docs\\财务" },
            new SqliteStore.HistoryRow { Name = "会议纪要.pdf", Folder = null },
        };
        int byName = 0, byFolder = 0, byEmpty = 0;
        foreach (var row in rows)
        {
            if (HistoryPage.SearchMatch(row, "报告")) byName++;
            if (HistoryPage.SearchMatch(row, "财务")) byFolder++;
            if (HistoryPage.SearchMatch(row, "")) byEmpty++;
        }
        // "报告" occurs only in the first name and "财务" only in the second folder, while an empty
        // keyword must match all three rows.
        return byName == 1 && byFolder == 1 && byEmpty == 3;
    }
}
