/*
 * Runs the self-check: it builds a sample PDF in a per-run temp folder, probes printers and
 * engines, then runs a long chain of smoke checks. Each check appends one line to a text report in
 * the program directory and is folded into a single pass flag. Most checks run through Phase, and
 * their returned text counts as a pass when it starts with "通过". The virtual-printer check is the
 * one exception: it passes unless its text starts with "失败". NoticeVersion feeds the
 * version-consistency check, and ResourceKeysCheck uses ScanUnresolved to walk each built page's
 * visual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// 自检 + 转换子进程冒烟 + 虚拟打印机回归 + 各项界面/数据冒烟（仅 --selftest 时运行）。
/// 铁律：文档/数据库/截图/自检报告/日志一律落「程序同目录内」。
/// </summary>
public static partial class WpfTests
{
    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise. If an exception escapes any step, the
    /// report holds what was collected up to that point plus the exception text, and the return is
    /// still 1. BeginGate must run first.
    /// </summary>
    public static int EngineSelfTest()
    {
        BeginGate("selftest");  // 启动看门狗 + 进程出口把结论写到 stdout，兼容裸写/带 -- 两种命令行
        // The report lives next to the executable and is overwritten on every run, because
        // File.WriteAllText replaces the file.
        string report = Path.Combine(AppContext.BaseDirectory, "自检报告.txt");
        var lines = new System.Text.StringBuilder();
        // Checks combine with either &= or &&. Each check's value is computed on its own line
        // before being combined, so a failed earlier check never skips a later one.
        bool allOk = true;
        try
        {
            lines.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WPF 批量打印助手自检");
            var version = typeof(WpfTests).Assembly.GetName().Version;
            lines.AppendLine($"程序版本: {version}");
            lines.AppendLine($"pdfium.dll 存在: {File.Exists(Path.Combine(AppContext.BaseDirectory, "pdfium.dll"))}");

            // A GUID-named subfolder keeps parallel runs from sharing the sample PDF. It is
            // deleted near the end of the successful path.
            string tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNWpf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string pdf = Path.Combine(tmp, "测试文档.pdf");
            BuildSamplePdf(pdf);
            // Only the page count and the size of the rendered first page are reported. Nothing
            // here is compared against an expected value, so only an exception can fail this step,
            // and that exits through the outer catch.
            using (var f = PdfiumFile.Open(pdf))
            {
                lines.AppendLine($"PDF 页数: {f.PageCount}");
                using var bmp = f.RenderPage(0, 144f);
                lines.AppendLine($"渲染尺寸: {bmp.Width}x{bmp.Height}");
            }
            Mark("样本PDF构造+pdfium读取");

            // The printer count and the Office ProgIDs found are informational only; neither
            // changes allOk. A ProgID is listed when Type.GetTypeFromProgID resolves it on this
            // machine.
            string[] printers = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            lines.AppendLine($"打印机数量: {printers.Length}");
            foreach (var prog in new[] { "Kwps.Application", "Word.Application", "Ket.Application",
                                         "Excel.Application", "Kwpp.Application", "PowerPoint.Application" })
                if (Type.GetTypeFromProgID(prog) != null) lines.AppendLine("可用 Office 引擎: " + prog);
            Mark("打印机枚举+Office ProgID 探测");

            // 页码解析：1,3-5 of 8 → {0,2,3,4}
            int[] o = BatchPrinter.ParseRange("1,3-5", 8);
            // ParseRange returns zero-based indexes. For example, "1,3-5" with 8 pages must give
            // exactly 0,2,3,4. The report prints them back one-based as 1,3,4,5.
            bool o_ok = o.Length == 4 && o[0] == 0 && o[1] == 2 && o[2] == 3 && o[3] == 4;
            lines.AppendLine($"页码解析 '1,3-5' (共8页) -> {string.Join(",", o.Select(i => (i + 1).ToString()))}" + (o_ok ? " 通过" : " 失败"));
            allOk &= o_ok;

            // Only the count is checked here: "1-5" must yield five pages, but the values
            // themselves are not compared.
            int[] x = BatchPrinter.ParseRange("1-5", 8);
            bool x_ok = x.Length == 5;
            lines.AppendLine($"页码解析 '1-5' (共8页) -> {x.Length} 页" + (x_ok ? " 通过" : " 失败"));
            allOk &= x_ok;

            // 日志写入
            FileLogger.Write("自检日志写入测试");
            // The check proves only that the log directory exists after a write. It does not
            // confirm that the message reached a file.
            bool log_ok = Directory.Exists(FileLogger.LogDirectory);
            lines.AppendLine($"日志目录可写: {FileLogger.LogDirectory} -> " + (log_ok ? "通过" : "失败"));
            allOk &= log_ok;

            // 转换子进程 Worker 存在性（无参→退出码2 即通过；不硬杀）
            string wexe = Converters.ConversionWorker.ExePath;
            // A missing worker executable fails the check and also skips the launch smoke below.
            bool w_ok = File.Exists(wexe);
            lines.AppendLine("转换子进程 BatchPrintCNWorker.exe 存在: " + w_ok);
            allOk &= w_ok;
            if (w_ok)
            {
                // 99 is a sentinel. It stays in place if the start throws, if Start returns null,
                // or if the worker has not exited within 15 seconds, and any of these fails the
                // check. On timeout the process is left running, not killed.
                int exit = 99;
                try
                {
                    var psi = new ProcessStartInfo(wexe) { CreateNoWindow = true, UseShellExecute = false };
                    using var p = Process.Start(psi);
                    if (p != null && p.WaitForExit(15000)) exit = p.ExitCode;
                }
                catch { }
                // Launching with no arguments must make the worker exit with its ExitBadArgs
                // constant, which the label says is 2.
                lines.AppendLine($"Worker 无参冒烟退出码（期望 2=参数不足）: {exit}" + (exit == Converters.ConversionWorker.ExitBadArgs ? " 通过" : " 失败"));
                allOk = allOk && exit == Converters.ConversionWorker.ExitBadArgs;
            }
            Mark("页码解析/日志/转换子进程冒烟(V3.0)");

            // 虚拟打印机回归（Microsoft Print to PDF 打一页，核对页数与 A4 尺寸）
            string vp = Phase("虚拟打印机回归(V3.1)", () => VirtualPrintRegression());
            lines.AppendLine("虚拟打印机回归: " + vp);
            allOk = allOk && !vp.StartsWith("失败");

            // Detection runs for the report line only; its outcome never affects allOk.
            EngineDetector.Detect();   // 多一次本机只读探测，代价是无的
            lines.AppendLine($"F1 引擎探测: {EngineDetector.Describe()}（{string.Join("/", EngineDetector.DetectedIds())}）");

            // 新文件默认勾选
            bool newFileChecked = new RowVm(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf }).Checked;
            lines.AppendLine("F13 新文件默认勾选: " + (newFileChecked ? "通过" : "失败")); allOk &= newFileChecked;

            // SQLite 建库冒烟
            bool sqliteDbOk = false;
            // The Count >= 0 comparison is always true, so this part only proves that QueryHistory
            // returned without throwing. Any exception leaves sqliteDbOk false.
            try { SqliteStore.EnsureDb(); sqliteDbOk = File.Exists(Path.Combine(AppPaths.DataDir, "history.db")) && SqliteStore.QueryHistory(null, "all", 500).Count >= 0; } catch { }
            // An exception anywhere in EnsureDb or QueryHistory is swallowed and counts as a
            // failure rather than aborting the run.
            lines.AppendLine("F2 SQLite 建库: " + (sqliteDbOk ? "通过" : "失败")); allOk &= sqliteDbOk;
            // 便携目录自检：日志/历史库/临时目录必在程序目录内
            bool portableDirsOk = AppPaths.Root == AppContext.BaseDirectory && Directory.Exists(AppPaths.LogsDir)
                        && Directory.Exists(AppPaths.DataDir) && Directory.Exists(AppPaths.TmpDir);
            lines.AppendLine("V4.1 便携目录: " + (portableDirsOk ? "通过" : "失败") + "（" + AppPaths.Describe() + "）"); allOk &= portableDirsOk;
            // SQLite 读写冒烟：在临时目录的独立库里建表→插入→计数查询→删除
            string sqliteReadWrite = Phase("SQLite读写冒烟(V4.1)", () => SqliteStore.SelfTest(Path.Combine(Path.GetTempPath(), "BatchPrintCNSt-" + Guid.NewGuid().ToString("N"))));
            lines.AppendLine("V4.1 SQLite 读写冒烟: " + sqliteReadWrite);
            allOk = allOk && sqliteReadWrite.StartsWith("通过");
            // 历史页交互冒烟：构造 → Refresh → 打印机/时间筛选切换 → Refresh → 搜索框输入再清空 → 档位切换 → Refresh，
            // 全程不抛异常即通过。
            string historyInteraction = Phase("历史页交互冒烟(V4.1)", () => HistoryPageSmoke());
            lines.AppendLine("V4.1 历史页交互冒烟: " + historyInteraction);
            allOk = allOk && historyInteraction.StartsWith("通过");

            // folder 列 / folder 迁移 / 搜索过滤冒烟
            string folderColumn = SqliteStore.FolderColumnCheck();
            lines.AppendLine("V4.2 folder 列检查: " + folderColumn);
            allOk = allOk && folderColumn.StartsWith("通过");
            string folderMigration = Phase("folder迁移冒烟(V4.2)", () => SqliteStore.SelfTestFolderMigration(Path.Combine(Path.GetTempPath(), "BatchPrintCNV42-" + Guid.NewGuid().ToString("N"))));
            lines.AppendLine("V4.2 folder 迁移冒烟: " + folderMigration);
            allOk = allOk && folderMigration.StartsWith("通过");
            // 搜索过滤冒烟：按文件名、按文件夹各命中一条，空关键字全部命中（不按时间——时间随本机时区而变）
            bool searchFilterOk = TestSearchFilter();
            lines.AppendLine("V4.2 搜索过滤冒烟: " + (searchFilterOk ? "通过（3 行命中 1 行）" : "失败")); allOk &= searchFilterOk;
            // 档位精确归位（真机卡死根因一拍：1120 窗口挤不下四个页签也挤不下档位选项；档位归历史页）
            bool limitBoxMoved = false;
            // Both pages are built directly without being shown. Any exception during construction
            // leaves limitBoxMoved false, so this counts as a failure rather than crashing the self-check.
            try { var sp1 = new SettingsPage(); var hp1 = new HistoryPage();
                // FindName resolves names inside each page's own name scope. The limit box must be
                // absent from the settings page and present on the history page.
                limitBoxMoved = sp1.FindName("HistoryLimitBox") == null && hp1.FindName("LimitBox") != null; } catch { }
            lines.AppendLine("V4.2 档位归位: " + (limitBoxMoved ? "通过（设置页无 HistoryLimitBox / 历史页有 LimitBox）" : "失败")); allOk &= limitBoxMoved;

            // 「模板从哪来／存什么／选哪个」自检：
            // ① 控件归属：主页无模板下拉与存/删按钮，打印设置弹窗三件齐备；
            // ② 套用冒烟：存一份模板，弹窗中选中后逐项核对，手动改动后回未选，最后清理。
            string templateControls = Phase("模板控件归属(V4.2修整二)", () => TemplateControlsMoved());
            lines.AppendLine("V4.2 修整二·模板控件归属: " + templateControls);
            allOk = allOk && templateControls.StartsWith("通过");
            string templateApply = Phase("模板套用冒烟(V4.2修整二)", () => TemplateApplySmoke());
            lines.AppendLine("V4.2 修整二·模板套用冒烟: " + templateApply);
            allOk = allOk && templateApply.StartsWith("通过");
            // 规划窗冒烟（摘要行 / 模板行 / 修改按钮）
            string taskPlan = Phase("规划窗冒烟(V4.2修整三)", () => TaskPlanSmoke());
            lines.AppendLine("V4.2 修整三·规划窗冒烟: " + taskPlan);
            allOk = allOk && taskPlan.StartsWith("通过");
            // 历史页工具栏冒烟（中英：控件等高 / 导出文字居中 / 档位项不折行），只防回归
            string historyToolbar = Phase("历史页工具栏(V4.2修整一)", () => HistoryToolbarSmoke());
            lines.AppendLine("V4.2 修整一·历史页工具栏: " + historyToolbar);
            allOk = allOk && historyToolbar.StartsWith("通过");
            // 外壳冒烟（NavigationView / SnackbarPresenter / ContentDialogHost + 两面板关键控件 + 缩放 NumberBox）
            string shellControls = Phase("U2换骨冒烟(V4.2.5)", () => ShellControlsSmoke());
            lines.AppendLine("V4.2.5 U2 换骨冒烟: " + shellControls);
            allOk = allOk && shellControls.StartsWith("通过");
            // 页序计划（纯计算：奇偶页 / 小册子 / 9、16 版输出页数）
            string pageSequencePlan = Phase("F6页序计划(V4.3)", () => PageSequencePlanSmoke());
            lines.AppendLine("V4.3 F6 页序计划: " + pageSequencePlan);
            allOk = allOk && pageSequencePlan.StartsWith("通过");
            // 虚拟打印机取证——奇数页 / 9、16 版 / 小册子 / 纸盒回退真实打印，核对输出页数
            string layoutVirtualPrint = Phase("F6虚拟打印取证(V4.3)", () => LayoutOptionsVirtualPrintSmoke());
            lines.AppendLine("V4.3 F6 虚拟打印取证: " + layoutVirtualPrint);
            allOk = allOk && layoutVirtualPrint.StartsWith("通过");
            // 界面断言——主页无打印机设置按钮 / 设置页打印机分组 / 弹窗优先级灰字 / 历史页筛选漏斗、无引擎列、排序提示
            string printerAndHistoryUi = Phase("F15/F16界面断言(V4.3)", () => PrinterSettingsAndHistoryColumnsSmoke());
            lines.AppendLine("V4.3 F15/F16 界面断言: " + printerAndHistoryUi);
            allOk = allOk && printerAndHistoryUi.StartsWith("通过");
            // 逐文件参数自检：解析矩阵（纯函数）/ 双文件不同纸张虚拟打印（核对输出页面尺寸）
            // 规划按生效参数分组 / 逐文件参数弹窗与小册子置灰联动
            string resolveMatrix = Phase("F5①解析矩阵(V4.4)", () => PerFileOverrideResolveMatrix());
            lines.AppendLine("V4.4 F5 ① 生效参数解析矩阵: " + resolveMatrix);
            allOk = allOk && resolveMatrix.StartsWith("通过");
            string twoFilePaper = Phase("F5②双纸虚拟打印(V4.4)", () => PerFilePaperVirtualPrint());
            lines.AppendLine("V4.4 F5 ② 双文件不同纸张虚拟打印: " + twoFilePaper);
            allOk = allOk && twoFilePaper.StartsWith("通过");
            string planGrouping = Phase("F5③规划分组(V4.4)", () => TaskPlanGroupingSmoke());
            lines.AppendLine("V4.4 F5 ③ 任务规划按生效参数分组: " + planGrouping);
            allOk = allOk && planGrouping.StartsWith("通过");
            string rowParamsUi = Phase("F5④⑦参数弹窗(V4.4)", () => FileListRowParamsUi());
            lines.AppendLine("V4.4 F5 ④⑦ 逐文件参数弹窗与置灰联动: " + rowParamsUi);
            allOk = allOk && rowParamsUi.StartsWith("通过");
            // 表格批量回归（全选/截断悬浮/删大小列/输入框铺满/缩放自适应/边框连贯/列头居中加粗），不得回退，也不破坏上面的参数、虚拟打印、规划窗与历史页自检
            string gridLayoutUi = Phase("修整9~15(V4.4二批)", () => MainListGridUi());
            lines.AppendLine("V4.4 二批 修整9~15（全选一次点到位/截断悬浮全名/删大小列/输入框铺满/缩放自适应/边框连贯/列头居中加粗）: " + gridLayoutUi);
            allOk = allOk && gridLayoutUi.StartsWith("通过");
            // 深色主题六缺陷回归，不得回退（数据行跟主题×8 + 按钮对比度五向）
            string darkThemeUi = Phase("深色缺陷A/B(V4.4三批)", () => ThemeColorsUi());
            lines.AppendLine("V4.4 三批 深色缺陷A/B（数据行底色随主题·浅色零变化/两页样式对象一致/浅底按钮固定字色+对比度/实底按钮白字）: " + darkThemeUi);
            allOk = allOk && darkThemeUi.StartsWith("通过");
            // 回归：状态列收窄 + 1120 下参数按钮不滚 + 三态深色白字对比度 + 输入框铺满
            string statusColumnUi = Phase("修整16/17(V4.4四批)", () => StatusAndCopiesColumnsUi());
            lines.AppendLine("V4.4 四批 修整16/17（状态列收窄·1120 参数按钮不滚/三态颜色只看结构化种类·浅深中英对比度≥4.5/份数输入框水平+垂直铺满）: " + statusColumnUi);
            allOk = allOk && statusColumnUi.StartsWith("通过");
            // 回归：长列表不滚 + 打印中禁止改清单 + 进度第X页·N并附剩余预估 + 历史页最小窗口 + 可点击气泡 + 目录行初始化
            string longListUi = Phase("修整18~23(V4.4五批)", () => ScrollbarPrintLockProgressUi());
            lines.AppendLine("V4.4 五批 修整18~23（长列表补一拍不滚/打印中禁用清单全量+异常恢复/进度第X·N与剩余预估/历史页最小窗+气泡/目录行初始显示/日志去重）: " + longListUi);
            allOk = allOk && longListUi.StartsWith("通过");
            // 四项回归（按钮字色按主题分治 / 历史页状态列汉化 / 打印中锁交互不锁滚动 / 全选清除即时消失）
            string colorsAndScrollLockUi = Phase("V4.5四项", () => ButtonColorScrollAndSelectAllUi());
            lines.AppendLine("V4.5 四项（按钮字色按主题分治/历史页状态列汉化/打印中锁交互不锁滚动/全选清除行上√即时消失；F7 监视文件夹已移出）: " + colorsAndScrollLockUi);
            allOk = allOk && colorsAndScrollLockUi.StartsWith("通过");
            string limitsAndUpdateCheckUi = Phase("V4.7拆分+V4.8", () => LimitsLicenseAndUpdateCheckUi());
            lines.AppendLine("V4.7 拆分（监视已移除/模板限 5/历史限 200/PolyForm 随包/措辞中性化）+ 版本内修整（设置页按钮右对齐/关于页检查更新）+ V4.8（后端地址写死生产常量、不可被 settings.json 改）+ 48 号（检查更新基址切 Pages 域、旧 Workers 域仅进下载白名单；失败文案分三类中文化，异常原文只进日志不上屏）: " + limitsAndUpdateCheckUi);
            allOk = allOk && limitsAndUpdateCheckUi.StartsWith("通过");
            // 改进优化版回归——关闭行为三选 / 问题反馈出现 / 打印机属性 ArgumentList 加固
            string closeBehaviorUi = Phase("V4.9改进优化版", () => CloseFeedbackAndPrinterPropsUi());
            lines.AppendLine("V4.9 改进优化版（关闭按钮行为三选/问题反馈/打印机属性 ArgumentList 加固；不含任何 PDF 功能）: " + closeBehaviorUi);
            allOk = allOk && closeBehaviorUi.StartsWith("通过");
            // 打印范围反馈六项修整的实证
            string rangeFeedbackUi = Phase("V4.9范围反馈(40号)", () => RangeFeedbackUi());
            lines.AppendLine("V4.9 版本内修整·打印范围反馈（修1 全角归一化/修2 页数列三态联动/修3 聚焦气泡/修4 无效标红/修5 悬停提示/修6 状态列范围无效；行高锁死、打印行为零变化）: " + rangeFeedbackUi);
            allOk = allOk && rangeFeedbackUi.StartsWith("通过");
            // 托盘 / 单实例 / 反馈改官网 / 设置页 / 关于页
            string trayAndSingleInstanceUi = Phase("V4.9第二批(41号)", () => TraySingleInstanceAndPageTrimUi());
            lines.AppendLine("V4.9 版本内修整第二批（修A 最小化到系统托盘/修B 单实例守卫/修C 反馈入口改跳官网/修D 设置页精简四块/修E 关于页精简标题块；打印引擎与 40 号成果零改动）: " + trayAndSingleInstanceUi);
            allOk = allOk && trayAndSingleInstanceUi.StartsWith("通过");
            // 缺陷返修——自检入口归一化 + 收尾释放托盘并交退出码 + 结论上 stdout；
            // 关闭提示窗正文与托盘实际行为对齐；托盘等用户可见行为零改动
            string gateExitAndClosePromptUi = Phase("V4.9缺陷返修(44号)", () => SelfTestGateAndClosePromptUi());
            lines.AppendLine("V4.9 缺陷返修（缺1 自检入口归一化+收尾释放托盘并交退出码+结论上 stdout+真子进程复现验收打法/缺2 关闭提示窗正文与托盘行为对齐；托盘等用户可见行为零改动）: " + gateExitAndClosePromptUi);
            allOk = allOk && gateExitAndClosePromptUi.StartsWith("通过");
            // 三项——转换后超界检测与状态列黄警告
            // 逐文件作业摘要日志 / 双击行预览
            string overflowAndPreviewUi = Phase("V4.9.2三项(45号)", () => OverflowLogAndPreviewUi());
            lines.AppendLine("V4.9.2 三项（改1 转换后超界检测与状态列黄警告/改2 逐文件作业摘要日志/改3 双击行打印预览；打印行为与 40、41、44 号成果零改动）: " + overflowAndPreviewUi);
            allOk = allOk && overflowAndPreviewUi.StartsWith("通过");
            // 预览交互增强：Ctrl+滚轮缩放＋重渲染＋信息条；翻页按钮＋PgUp/PgDn 统一入口
            string previewZoomPagingUi = Phase("V4.9.2预览交互(46+47号)", () => PreviewZoomAndPagingUi());
            lines.AppendLine("V4.9.2 预览交互增强（增1 以指针为锚点的 Ctrl+滚轮缩放 25~400% 档位、按目标 DPI 重渲染、Ctrl+0/Ctrl+1 恢复口；47 号修订：非 Ctrl 滚轮不再翻页（滚动权交还 ScrollViewer＝页内连续滚动）、信息条补「−」「＋」缩放按钮、翻页改「上一页／第 x / N 页／下一页」按钮＋PgUp/PgDn 统一走 GoToPage（边界 no-op＋按钮置灰、缩放保留、缩略图同步）；45 号三项与打印行为零改动）: " + previewZoomPagingUi);
            allOk = allOk && previewZoomPagingUi.StartsWith("通过");
            // The earlier historyInteraction result is reused without rerunning the check. ANDing
            // it again cannot change allOk.
            lines.AppendLine("V4.2 修整·历史页交互冒烟: " + historyInteraction);
            allOk = allOk && historyInteraction.StartsWith("通过");
            // WinForms 口径回归：主程序必须正式引用 System.Windows.Forms（WPF 应用默认不引；托盘 NotifyIcon 所需），发布目录逐文件扫到的 WinForms/VisualBasic 枚数须回到基线集合之内；
            // 「多了/少了」按名字差集报具体名
            bool winformsRef = typeof(WpfTests).Assembly.GetReferencedAssemblies().Select(a => a.Name)
                .Contains("System.Windows.Forms");
            string[] winformsBaseline = { "Microsoft.VisualBasic.Core.dll", "Microsoft.VisualBasic.Forms.dll", "Microsoft.VisualBasic.dll",
                "System.Windows.Forms.Design.Editors.dll", "System.Windows.Forms.Design.dll", "System.Windows.Forms.Primitives.dll",
                "System.Windows.Forms.dll", "WindowsFormsIntegration.dll" };
            var winFiles = new List<string>();
            // If scanning the directory throws, winFiles stays empty. Every baseline name then
            // counts as gone, and the check fails.
            try { winFiles = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(Path.GetFileName)
                .Where(n => n.StartsWith("System.Windows.Forms", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Microsoft.VisualBasic", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("WindowsFormsIntegration.dll", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(); } catch { }
            var winNew = winFiles.Except(winformsBaseline, StringComparer.OrdinalIgnoreCase).ToList();      // 多出
            // Comparing both differences catches a swap. If one baseline file is replaced by an
            // unexpected one, the counts match, but winNew and winGone each hold one name.
            var winGone = winformsBaseline.Except(winFiles, StringComparer.OrdinalIgnoreCase).ToList();     // 少了（差集才守得住数量相等的替换）
            bool coreDllShipped = File.Exists(Path.Combine(AppContext.BaseDirectory, "BatchPrintCN.Core.dll")); // 引擎类库随包在位
            lines.AppendLine($"V4.2.3→41 号·修A WinForms 口径: {(winformsRef && winNew.Count == 0 ? "通过" : "失败")}" +
                $"（主程序引用 System.Windows.Forms＝{winformsRef}，托盘 NotifyIcon 所需；发布目录 WinForms/VisualBasic 系程序集 {winFiles.Count} 枚，相对修A 之前基线多出 {winNew.Count} 枚{(winNew.Count == 0 ? "" : "：" + string.Join(",", winNew))}、少了 {winGone.Count} 枚{(winGone.Count == 0 ? "" : "：" + string.Join(",", winGone))}；基线名单={string.Join(",", winformsBaseline)}）");
            // The core library must sit in the base directory next to the executable.
            lines.AppendLine($"V4.2.3 引擎类库 BatchPrintCN.Core.dll: {(coreDllShipped ? "通过" : "失败：未生成/未随包")}");
            // The final flag is stricter than the report label above. It also requires that no
            // baseline file is missing and that the core DLL is present.
            allOk = (allOk && winformsRef && winNew.Count == 0 && winGone.Count == 0) && coreDllShipped;
            Mark("M6 守护(读引用+扫发布目录)");
            // 版本一致性——程序集版本（csproj Version）↔ NOTICE 版本行
            string nv = NoticeVersion(), av = typeof(WpfTests).Assembly.GetName().Version.ToString(3);
            // A missing NOTICE file, or one with no usable version line, yields null and fails the
            // check.
            bool vok = !string.IsNullOrEmpty(nv) && nv == av;
            lines.AppendLine($"V4.2.3 版本一致（程序集 {av} / NOTICE {nv ?? "未找到"}）: {(vok ? "通过" : "失败")}"); allOk &= vok;
            // 资源键守护——zh-CN ↔ en-US 键集一致 + 六个界面无 `s.` 残留（主页·历史·设置·关于 + 打印设置弹窗·任务规划弹窗）。
            string kv = Phase("资源键守护(V4.2.3)", () => ResourceKeysCheck());
            lines.AppendLine("V4.2.3 资源键守护: " + kv); allOk = allOk && kv.StartsWith("通过");
            lines.AppendLine("门禁看门狗: 上限 " + GateWatchdogSeconds + " 秒、超时退出码 " + GateTimeoutExitCode +
                             "（挂起会带着「最后完成段」自行现形）；命令行直跑（裸写或带 -- 都认）跑完必自行退出。");
            // 分段耗时回报——让判慢的闸门自带证据链。
            // 报完整序列 GateTimingsFull 而非 Top 摘要 GateTimings（后者只列耗时最长的 12 段，会把自检后段裁掉）。
            lines.AppendLine("分段耗时: " + GateTimingsFull());
            // A failed cleanup of the temp folder is ignored and does not affect the result.
            try { Directory.Delete(tmp, true); } catch { }
            lines.AppendLine(allOk ? "自检结果: 通过" : "自检结果: 失败");
            // UTF8Encoding(true) writes a byte-order mark so the Chinese report opens correctly in
            // editors that guess encodings.
            File.WriteAllText(report, lines.ToString(), new System.Text.UTF8Encoding(true));
            return allOk ? 0 : 1;
        }
        catch (Exception e)
        {
            // The exception path writes whatever lines were collected before the failure, then the
            // full exception text.
            lines.AppendLine("自检失败"); lines.AppendLine(e.ToString());
            File.WriteAllText(report, lines.ToString(), new System.Text.UTF8Encoding(true));
            return 1;
        }
    }

    // 版本一致性取证：读发布目录的 NOTICE 查「版本：」行
    static string? NoticeVersion()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "NOTICE");
            if (!File.Exists(p)) return null;
            foreach (var ln in File.ReadAllLines(p, System.Text.Encoding.UTF8))
                if (ln.IndexOf("版本", StringComparison.Ordinal) >= 0)
                {
                    var v = ln.Replace("版本：", "").Replace("版本:", "").Replace("v", "").Trim();
                    // Lines that mention the word but carry no digit-led value are skipped, and
                    // scanning continues.
                    if (v.Length > 0 && char.IsDigit(v[0])) return v;
                }
        }
        catch { }
        return null;
    }

    // 资源键守护：① zh-CN ↔ en-US 键集一致 ② 六个界面（主页·历史·设置·关于 + 打印设置弹窗·任务规划弹窗）无残留 `s.` 未解析键（防原版「影子键 s.* 不参与切换」复发）
    static string ResourceKeysCheck()
    {
        try
        {
            // The relative URIs resolve against the application's own resources, so this works
            // only while the application's resources are reachable from the running process.
            var cn = new ResourceDictionary { Source = new Uri("Localization/zh-CN.xaml", UriKind.Relative) };
            var en = new ResourceDictionary { Source = new Uri("Localization/en-US.xaml", UriKind.Relative) };
            var kc = cn.Keys.Cast<object>().Select(k => k.ToString()!).ToList();
            var ke = en.Keys.Cast<object>().Select(k => k.ToString()!).ToList();
            // Keys are compared by their string form, in both directions. Only the first five
            // differences on each side are listed.
            var miss = kc.Except(ke).ToList(); var extra = ke.Except(kc).ToList();
            if (miss.Count > 0 || extra.Count > 0)
                return "失败：中英键不对应 仅中文[" + string.Join(",", miss.Take(5)) + "] 仅英文[" + string.Join(",", extra.Take(5)) + "]";
            // MainWindow is a Window, so its Content is scanned rather than the window itself. The
            // two dialog panels are built with minimal arguments just so their text can be
            // inspected.
            var pages = new List<FrameworkElement> { new MainWindow(), new SettingsPage(), new HistoryPage(), new AboutPage(), new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"), new TaskPlanPanel(new List<TaskPlanGroup>(), "1 个文件 → 1 个任务", "双面-长边 / A4", null) };   // 监视页已移除
            var bad = new List<string>();
            foreach (var pg in pages)
            {
                var rootCtl = pg is Window w ? w.Content as FrameworkElement : pg;
                // Measure and Arrange at 1400 by DesignH force WPF to apply control templates.
                // Without that, the visual tree would lack templated children, and unresolved text
                // inside them would go unseen.
                if (rootCtl != null) { rootCtl.Measure(new Size(1400, DesignH)); rootCtl.Arrange(new Rect(0, 0, 1400, DesignH)); rootCtl.UpdateLayout(); ScanUnresolved(rootCtl, bad); }
            }
            // Duplicates are removed and at most six offenders are quoted.
            if (bad.Count > 0) return "失败：界面残留未解析键 " + string.Join(" | ", bad.Distinct().Take(6));
            return $"通过（中英 {kc.Count} 个键一一对应 / 六个界面 0 处未解析：主页·历史·设置·关于 + 打印设置弹窗·任务规划弹窗；V4.7 已移出「监视文件夹」页）";
        }
        catch (Exception e) { return "失败：" + e.Message; }
    }

    /// <summary>
    /// Depth-first walk of the visual tree. It records TextBlock text and string Content of
    /// ContentControls that start with "s.", which is the sign of an unresolved resource key.
    /// </summary>
    static void ScanUnresolved(DependencyObject node, List<string> bad)
    {
        if (node is TextBlock tb && !string.IsNullOrEmpty(tb.Text) && tb.Text!.StartsWith("s."))
            bad.Add(tb.Text!);
        if (node is ContentControl cc && cc.Content is string s && s.StartsWith("s.")) bad.Add(s);
        int n = 0;
        // If a node cannot report its children, it is treated as a leaf, so one odd element does
        // not abort the scan.
        try { n = VisualTreeHelper.GetChildrenCount(node); } catch { n = 0; }
        for (int i = 0; i < n; i++) ScanUnresolved(VisualTreeHelper.GetChild(node, i), bad);
    }
}
