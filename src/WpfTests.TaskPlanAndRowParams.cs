/*
 * Two smoke tests drive a real MainWindow and return a result string rather than throwing. The
 * first builds sample PDFs in a unique temp folder and adds them as rows. It then checks how
 * per-row overrides split or merge the task plan, and walks the three ConfirmPlanAsync paths using
 * stub dialog delegates. It also checks how resumed printing rebuilds jobs from the remaining
 * rows, and prints one through a virtual printer when one exists. The second fixes theme and
 * language, then inspects the file grid, the per-row edit buttons, column widths, watermarks and
 * borders, and the RowParamsPanel dialog. Both collect failed check labels in probs and turn any
 * exception into a failure string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BatchPrintCN;
using Process = System.Diagnostics.Process;
namespace BatchPrintCN;
public static partial class WpfTests
{
    /// <summary>
    /// Each step changes the shared rows, so the order matters: the override split comes first,
    /// then the empty-tray regression, then clearing back to follow-global, then the plan flow and
    /// the resume checks.
    /// </summary>
    private static string TaskPlanGroupingSmoke()
    {
        try
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so every run gets its own
            // folder and the file names inside never collide with an earlier run.
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Plan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var main = new MainWindow();
            var rows = new List<RowVm>();
            for (int i = 0; i < 3; i++)
            {
                var f = Path.Combine(dir, "p" + i + ".pdf");
                // Every file has one page, so the rows differ only in their overrides, and only
                // those can make the plan split.
                BuildSamplePdf(f, 1);
                rows.Add(main.AddRowForTest(new PrintJob { FilePath = f, Kind = DocKind.Pdf }));
            }
            var probs = new List<string>();

            // 混排：第 3 行改参（Letter）→ 应拆 2 任务（主组 2 + Letter 组 1）
            rows[2].Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" };
            // Each time the test assigns Override, it calls this before anything reads the row,
            // because the IsCustom check further down depends on the row seeing the new value.
            rows[2].NotifyOverrideChanged();
            // MergeOverrides writes the row overrides into the jobs. The check three lines down
            // expects Job.Override to be the very same instance as the row's Override, and Copies
            // to stay 1.
            main.MergeOverrides(rows);
            // Rows 0 and 1 follow the global options and row 2 asks for Letter, so the expected
            // plan is 2 groups holding 1 + 2 = 3 files.
            var groups = main.BuildTaskPlan(rows, "HP");
            Check(probs, "混排拆 2 任务", groups.Count == 2 && groups.Sum(x => x.Files.Count) == 3);
            // The Letter group is found by an ordinal substring match on its header. The next
            // check also needs the header to contain the custom mark text for that row's override.
            var letter = groups.FirstOrDefault(g => g.Header.IndexOf("Letter", StringComparison.Ordinal) >= 0);
            Check(probs, "组头带生效纸张+自定义标注",
                letter != null && letter.Files.Count == 1
                && letter.Header.IndexOf(main.CustomMark(rows[2].Override), StringComparison.Ordinal) >= 0);
            Check(probs, "job 覆盖已合并", ReferenceEquals(rows[2].Job.Override, rows[2].Override) && rows[2].Job.Copies == 1);

            // 回归：空纸盒覆盖不算自定义，重规划仍合并为 1 任务
            rows[2].Override = new PerFileOverride { PaperSourceOverride = "" };
            // MergeOverrides is not called here, so the replan reads the row override directly. An
            // override whose only field is an empty tray string must count as not custom and leave
            // a single group.
            rows[2].NotifyOverrideChanged();
            var backPlan = main.BuildTaskPlan(rows, "HP");
            Check(probs, "B-3 空纸盒不标自定义",
                !rows[2].IsCustom && string.IsNullOrEmpty(main.CustomMark(rows[2].Override)) && backPlan.Count == 1);

            // 全跟随：清覆盖 → 合并 1 任务
            rows[2].Override = null;
            rows[2].NotifyOverrideChanged();
            // The merge runs again after clearing, so the job's override is cleared as well, and
            // all three files fall back into one group.
            main.MergeOverrides(rows);
            var merged = main.BuildTaskPlan(rows, "HP");
            Check(probs, "全跟随合并 1 任务", merged.Count == 1 && merged[0].Files.Count == 3);

            // ConfirmPlanAsync 的三条路径（桩住弹窗与改设置页，只验证流转值与顺序）。
            // ① 规划框点“改设置”→ 改参数后回规划框按新参数重新规划（两次规划调用）
            // ② 规划框点“取消” → 回主页（不回弹改设置页）
            // ③ 规划框点“按此打印” → 直接返回主循环继续开打
            var headers = new List<string>();
            // Both stubs capture these counters, and the later scenarios reset them, so each
            // scenario counts only its own dialog calls.
            int planShows = 0, settingOpens = 0;
            // The first show returns ModifySettings and every later one returns Cancelled. The
            // expected trace is: show, open settings, show again, cancel. headers records the
            // first group header each time the plan is shown.
            Func<List<TaskPlanGroup>, Task<TaskPlanOutcome>> stubShow1 = groups2 =>
            {
                planShows++;
                headers.Add(groups2.Count > 0 ? groups2[0].Header : "");
                return Task.FromResult(planShows == 1 ? TaskPlanOutcome.ModifySettings : TaskPlanOutcome.Cancelled);
            };
            Func<Task> stubOpen1 = () =>
            {
                settingOpens++;
                // 模拟弹窗改了参数：纸张变成 Legal（规划标题带“Legal”）
                main.ActiveOptions.Paper = PaperKind.Legal;
                main.ActiveOptions.PaperDisplayName = "Legal";
                return Task.FromResult(0);
            };
            // GetResult blocks until the flow finishes. Both stubs hand back tasks that are
            // already complete.
            var flow1 = main.ConfirmPlanAsync(rows, "HP", stubShow1, stubOpen1).GetAwaiter().GetResult();
            // 改设置后规划框按新参数重新开一次（第二次），此次取消则不开打
            Check(probs, "修整4 改设置后回到规划框",
                planShows == 2 && settingOpens == 1 && flow1 == false);
            Check(probs, "修整4 回框即按新参数重新规划",
                headers.Count == 2 && headers[0].IndexOf("Legal", StringComparison.Ordinal) < 0
                && headers[1].IndexOf("Legal", StringComparison.Ordinal) >= 0);

            // ② 取消 → 回主页，规划框点取消变成流程返回值，不再回弹改设置页
            main.ActiveOptions.Paper = PaperKind.A4;
            main.ActiveOptions.PaperDisplayName = "A4";
            planShows = 0; settingOpens = 0;
            // The Cancelled stub must end the flow with false and never call the settings
            // delegate.
            var flow2 = main.ConfirmPlanAsync(rows, "HP",
                groups2 => { planShows++; return Task.FromResult(TaskPlanOutcome.Cancelled); },
                () => { settingOpens++; return Task.FromResult(0); }).GetAwaiter().GetResult();
            Check(probs, "修整4 规划框取消才回主页", flow2 == false && planShows == 1 && settingOpens == 0);

            // ③ “按此打印” → 继续开始打印
            planShows = 0; settingOpens = 0;
            // Only Confirmed should make the flow return true, again with one plan show and no
            // settings call.
            var flow3 = main.ConfirmPlanAsync(rows, "HP",
                groups2 => { planShows++; return Task.FromResult(TaskPlanOutcome.Confirmed); },
                () => { settingOpens++; return Task.FromResult(0); }).GetAwaiter().GetResult();
            Check(probs, "修整4 确认才开打", flow3 == true && planShows == 1 && settingOpens == 0);

            // 步骤判定：按钮取值直接驱动下一步
            Check(probs, "修整4 步骤判定",
                MainWindow.NextPlanStep(TaskPlanOutcome.ModifySettings) == MainWindow.PlanStep.ShowSettingsThenPlan
                && MainWindow.NextPlanStep(TaskPlanOutcome.Cancelled) == MainWindow.PlanStep.CloseToHome
                && MainWindow.NextPlanStep(TaskPlanOutcome.Confirmed) == MainWindow.PlanStep.Start);

            // 进度基线/分母：续打路径不得归零。
            // 分母 = 本次勾选总数（全表 5 条），分子基线 = 总数 − 剩余数。
            var main2 = new MainWindow();
            var rows2 = new List<RowVm>();
            for (int i = 0; i < 5; i++)
            {
                var f = Path.Combine(dir, "r" + i + ".pdf");
                BuildSamplePdf(f, 1);
                rows2.Add(main2.AddRowForTest(new PrintJob { FilePath = f, Kind = DocKind.Pdf }));
            }
            // The denominator is the total checked in this run. It must survive a resume instead
            // of being reset to the remaining count.
            main2.ProgressTotalForTest = 5;                        // 本次勾选 5 条
            // GetRange(2, 3) takes indices 2, 3 and 4. With a total of 5 and 3 remaining, the
            // expected progress base is 5 − 3 = 2.
            main2.SetRemainingForTest(rows2.GetRange(2, 3));       // 前 2 条已出纸，剩 3 条
            // Copies and the override change after the remaining set is recorded but before
            // TakeRemainingJobs runs, so the returned jobs must reflect the current row values.
            // restore[0] maps to rows2[2] and must show 3 copies. restore[2] maps to rows2[4] and
            // must carry Letter. restore[1] maps to rows2[3] and must have no override.
            rows2[2].Copies = "3";                                 // 续打重取要拿到此值
            rows2[4].Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" };
            var restore = main2.TakeRemainingJobs();
            Check(probs, "修整6 分母仍是本次勾选总数", main2.ProgressTotalForTest == 5 && main2.ProgressBaseForTest == 2);
            // 续打按剩余重取——份数当前值 + 行覆盖生效
            Check(probs, "B-1 续打条数", restore.Count == 3);
            Check(probs, "B-1 续打重取列表份数", restore[0].Copies == 3);
            Check(probs, "B-1 续打重取弹窗覆盖", restore[2].Override != null && restore[2].Override.Paper == PaperKind.Letter);
            Check(probs, "B-1 未改行不带覆盖", restore[1].Override == null);
            // When VirtualPrinter returns null, the real-output check is skipped and the rest of
            // the test still counts.
            var vp2 = VirtualPrinter();
            if (vp2 != null)
            {
                var outC = Path.Combine(dir, "cont-out"); Directory.CreateDirectory(outC);
                var optsC = new PrintOptions { PrintoutDirectory = outC };
                // Only restore[2], the Letter job built from r4.pdf, is printed. Its first output
                // page is then compared with Near against 612 by 792.
                var rC = new BatchPrinter(vp2, optsC, _ => { }, null, null).Run(new List<PrintJob> { restore[2] });
                var soC = OutputFirstPageSize(outC, "r4.pdf");
                Check(probs, "B-1 续打真实出纸随新参数(Letter)", rC.Ok == 1 && Near(soC, 612, 792));
            }

            // One summary string reports success. On failure, the labels are joined with " | ".
            return probs.Count == 0 ? "通过（异参拆/同参合/组头标注 + B-3 空纸盒 + 修整4 三条路径（改设置回规划框·取消回主页·确认才开打） + 修整6 进度基线连续 + B-1 续打重取参数并按新参数出纸）" : "失败：" + string.Join(" | ", probs);
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// The same window instance is reused by every check below, so the row overrides and
    /// ActiveOptions changes carry forward through the method.
    /// </summary>
    private static string FileListRowParamsUi()
    {
        try
        {
            // Setting the theme and language first matters because the headers found through Res
            // and the brush colours compared below both depend on these resources.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var main = new MainWindow();
            // The DataGrid is looked up by its XAML name. Without it, none of the later checks
            // make sense, so the test returns early.
            var grid = main.FindName("Grid") as DataGrid;
            if (grid == null) return "失败：取不到文件列表 DataGrid";

            // The custom row gets copies, a page range and a Letter override. The follow row keeps
            // defaults, giving one row of each kind to compare.
            var custom = NewRow(main, dir, "甲-合同.pdf");
            var follow = NewRow(main, dir, "乙-发票.pdf");
            custom.Copies = "2";
            custom.RangeText = "1-3,5";
            custom.Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" };
            custom.NotifyOverrideChanged();
            // Layout is forced before searching the visual tree. The button, cell and watermark
            // lookups walk rendered elements.
            main.UpdateLayoutForTest();
            var probs = new List<string>();
            var root = main.Content as FrameworkElement;
            if (root == null) return "失败：取不到主窗口内容根";

            Check(probs, "无 RowDetailsTemplate",
                grid.RowDetailsTemplate == null && grid.RowDetailsVisibilityMode != DataGridRowDetailsVisibilityMode.Visible);
            Check(probs, "可视树里不再有参数卡片",
                FindByType(root, typeof(UserControl)).Count(t => t.GetType().Name == "RowParamsCard") == 0);

            // 每行一个修改按钮
            var editCustom = FindEditButton(root, custom);
            var editFollow = FindEditButton(root, follow);
            Check(probs, "修改按钮在位（每行一个）", editCustom != null && editFollow != null);
            if (editCustom != null)
            {
                Check(probs, "按钮整体居中且不写死高度",
                    editCustom.HorizontalContentAlignment == HorizontalAlignment.Center && double.IsNaN(editCustom.Height));
                Check(probs, "按钮含铅笔图标+文字", HasIconAndText(editCustom));
                // Both backgrounds must be SolidColorBrush instances. Any other brush type yields
                // null and fails the colour checks.
                var customBg = editCustom.Background as SolidColorBrush;
                var followBg = editFollow != null ? editFollow.Background as SolidColorBrush : null;
                Check(probs, "修整1f 自定义行=主色浅底",
                    customBg != null && customBg.Color == (Color)ColorConverter.ConvertFromString("#ECF5FF"));
                Check(probs, "修整1f 跟随行=白底默认", followBg != null && followBg.Color == Colors.White);
                Check(probs, "按钮 Tag 指向该行", ReferenceEquals(editCustom.Tag, custom));
            }

            // 列宽与份数单元格
            var copiesCol = grid.Columns.FirstOrDefault(c => object.Equals(c.Header, Res("s.ColCopies")));
            var typeCol = grid.Columns.FirstOrDefault(c => object.Equals(c.Header, Res("s.ColType")));
            var pagesCol = grid.Columns.FirstOrDefault(c => object.Equals(c.Header, Res("s.ColPages")));
            Check(probs, "修整2 份数列宽受控（修整17b 加宽后 88~92）",
                copiesCol != null && copiesCol.Width.Value >= 88 && copiesCol.Width.Value <= 92);
            // The type and pages widths must stay within 1 of 64 and 72. The copies width may
            // range from 88 to 92.
            Check(probs, "修整2 类型/页数列宽未被单独改动（四批方案②统一收窄为 64 / 60，V4.9 修2 按列宽实测把页数调到 72 后仍锁定）",
                typeCol != null && pagesCol != null
                && Math.Abs(typeCol.Width.Value - 64) < 1 && Math.Abs(pagesCol.Width.Value - 72) < 1);
            // The copies cell must be a TextBox no wider than 80, and the whole tree must contain
            // no NumberBox.
            var copiesBox = FindTextBoxInCell(root, custom, grid);
            Check(probs, "修整2 份数单元格是 TextBox 且无 NumberBox",
                copiesBox != null && copiesBox.ActualWidth <= 80 && CountNumberBox(root) == 0);
            Check(probs, "修整2 份数显示值=列表值 2", copiesBox != null && copiesBox.Text == "2");

            // 列头与水印
            var rangeCol = grid.Columns.FirstOrDefault(c =>
                object.Equals(c.Header, "页码范围") || object.Equals(c.Header, Res("s.ColRange")));
            Check(probs, "修整7 列头只到「页码范围」",
                rangeCol != null && Convert.ToString(rangeCol.Header).IndexOf("空=", StringComparison.Ordinal) < 0);
            // The follow row's range is empty, so its watermark must be visible and not
            // hit-testable, letting clicks reach the TextBox. The custom row holds "1-3,5", so its
            // watermark must be collapsed.
            var emptyMark = FindWatermark(root, follow, grid);
            var filledMark = FindWatermark(root, custom, grid);
            Check(probs, "修整7 空值显灰水印",
                emptyMark != null && emptyMark.Visibility == Visibility.Visible && !emptyMark.IsHitTestVisible);
            Check(probs, "修整7 有值只显用户文字", filledMark != null && filledMark.Visibility == Visibility.Collapsed);
            var copiesEntry = FindTextBoxInCell(root, custom, grid);
            Check(probs, "B-2 份数/页码唯一入口=列表列", copiesEntry != null && copiesEntry.Text == "2");

            // 边框
            Check(probs, "修整3 主列表细黑线在位（0.5 外框 + 纯黑线色）",
                grid.BorderThickness.Left == 0.5 && GridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#FF000000"));
            // This dark-line count is only written to a diagnostic file. It does not affect pass
            // or fail.
            var darkLines = CountHorizontalDarkLines(grid, (Color)ColorConverter.ConvertFromString("#000000"));
            WriteDiag("修整3边框像素计数.txt",
                "整幅渲染里判为\"横贯暗线\"的行数（一批探针口径，仅留数字不做门槛，门槛见修整14 连贯率）：" + darkLines
                + "\r\n深色主题边框色：" + DarkGridLineBrushColor().ToString());
            // The history page is built on its own and must share the 0.5 border and have row and
            // cell styles set.
            var history = new HistoryPage();
            var historyGrid = history.FindName("Grid") as DataGrid;
            Check(probs, "修整3 历史页同口径（0.5 外框 + 行/格边线样式）",
                historyGrid != null && historyGrid.BorderThickness.Left == 0.5
                && historyGrid.RowStyle != null && historyGrid.CellStyle != null);
            Check(probs, "修整3 深色主题边框用近黑深灰",
                DarkGridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#333333"));

            // 列头
            var headerDiff = HeaderDiffBeforeAfter(main, grid, root);
            Check(probs, "修整5 标题列打印开始前后像素一致", headerDiff == 0);
            Check(probs, "修整5 列头不再有列宽把手", VisibleGripperCount(root) == 0 && !grid.CanUserResizeColumns);

            // 弹窗面板
            var panel = new RowParamsPanel(main, follow);
            var duplexBox = panel.BoxForTest("RdDuplexBox") as ComboBox;
            var paperBox = panel.BoxForTest("RdPaperBox") as ComboBox;
            var scaleBox = panel.BoxForTest("RdScaleBox") as ComboBox;
            var bookletBox = panel.BoxForTest("RdBookletBox") as ComboBox;
            var sourceBox = panel.BoxForTest("RdSourceBox") as ComboBox;
            var resetBtn = panel.BoxForTest("BtnRowReset") as Button;
            var saveBtn = panel.BoxForTest("BtnSave") as Button;
            var cancelBtn = panel.BoxForTest("BtnCancel") as Button;
            // The booklet box is left out of this guard. Its own check below tests it for null.
            if (duplexBox == null || paperBox == null || scaleBox == null || sourceBox == null
                || saveBtn == null || cancelBtn == null || resetBtn == null)
                return "失败：弹窗面板控件不全";

            Check(probs, "修整1c 弹窗不含份数/页码两项（B-2）",
                panel.BoxForTest("RdCopiesBox") == null && panel.BoxForTest("RdRangeBox") == null);
            Check(probs, "修整1c 每项首选项=跟随全局",
                ItemText(duplexBox, 0) == Res("s.FollowGlobal")
                && ItemText(paperBox, 0) == Res("s.FollowGlobal")
                && ItemText(sourceBox, 0) == Res("s.FollowGlobal"));
            Check(probs, "修整1c 小册子三态（任务板 #20）",
                bookletBox != null
                && ItemText(bookletBox, 0) == Res("s.FollowGlobal")
                && ItemText(bookletBox, 1) == Res("s.ToggleOn")
                && ItemText(bookletBox, 2) == Res("s.ToggleOff"));
            Check(probs, "B-3 纸盒下拉无「自动」中间档",
                ItemText(sourceBox, 1) == null || ItemText(sourceBox, 1) != Res("s.PsPaperSourceAuto"));

            // 取消/保存/重置
            paperBox.SelectedIndex = 5;
            cancelBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(probs, "修整1d 取消不写回", follow.Override == null && !follow.IsCustom);

            // A fresh panel is opened for the save path because the first one was cancelled. The
            // box and button variables are rebound to the new panel's controls.
            var savePanel = new RowParamsPanel(main, follow);
            paperBox = savePanel.BoxForTest("RdPaperBox") as ComboBox;
            // According to the following checks, index 5 in the paper list resolves to Letter.
            paperBox.SelectedIndex = 5;
            saveBtn = savePanel.BoxForTest("BtnSave") as Button;
            saveBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(probs, "修整1d 保存才写回",
                follow.IsCustom && follow.Override != null && follow.Override.Paper == PaperKind.Letter);
            Check(probs, "修整1d 保存后生效参数=Letter",
                EffectiveOptions.Resolve(main.ActiveOptions, follow.Override).Paper == PaperKind.Letter);
            // Saving a row override must not write into the shared global options, which still
            // hold A4.
            Check(probs, "修整1d 全局未被污染", main.ActiveOptions.Paper == PaperKind.A4);

            // 百分比联动
            var scalePanel = new RowParamsPanel(main, follow);
            scaleBox = scalePanel.BoxForTest("RdScaleBox") as ComboBox;
            var scalePctBox = scalePanel.BoxForTest("RdScalePctBox") as Wpf.Ui.Controls.NumberBox;
            var refilled = scalePanel.Draft();
            Check(probs, "B-6 回填后草稿=该行现状", refilled.Paper == PaperKind.Letter);
            // A value set while the scale mode is not custom is written anyway, but the box must
            // stay disabled.
            scalePctBox.Value = 150;
            Check(probs, "B-6 模式非自定义时百分比不可编辑", !scalePctBox.IsEnabled);
            scaleBox.SelectedIndex = 5;
            // The box is fetched again after switching to custom scale. The enabled check reads
            // the control the panel now exposes.
            scalePctBox = scalePanel.NumForTest("RdScalePctBox");
            Check(probs, "B-6 选自定义百分比后可编辑", scalePctBox.IsEnabled);
            scalePctBox.Value = 150;
            Check(probs, "B-6 自定义档带上百分比", scalePanel.Draft().ScalePercent == 150);
            // Returning to follow-global must drop the 150 percent from the draft, not leave it
            // behind without its mode.
            scaleBox.SelectedIndex = 0;
            var backToFollow = scalePanel.Draft();
            Check(probs, "B-6 回跟随后无孤立 ScalePercent", !backToFollow.ScalePercent.HasValue);

            // A RowVm that was never added to the window has no override, so its draft must report
            // HasAny false.
            var untouched = new RowParamsPanel(main, new RowVm(new PrintJob { FilePath = follow.Job.FilePath, Kind = DocKind.Pdf }));
            Check(probs, "B-6 未改行草稿 HasAny=false", !untouched.Draft().HasAny);
            main.ActiveOptions.Scale = ScaleMode.Custom;
            main.ActiveOptions.ScalePercent = 80;
            // Even with a global custom 80 percent, resolving an empty draft must return the same
            // ActiveOptions instance, not a copy. The scale settings are restored afterwards.
            Check(probs, "B-6 全局自定义百分比时未改行仍取全局实例",
                ReferenceEquals(EffectiveOptions.Resolve(main.ActiveOptions, untouched.Draft()), main.ActiveOptions));
            main.ActiveOptions.Scale = ScaleMode.Fit;
            main.ActiveOptions.ScalePercent = 100;

            // 纸盒两态（有可选纸盒时才验）
            if (sourceBox.Items.Count > 1)
            {
                var trayRow = NewRow(main, dir, "丙-纸盒.pdf");
                var trayPanel = new RowParamsPanel(main, trayRow);
                var trayBox = trayPanel.BoxForTest("RdSourceBox") as ComboBox;
                trayBox.SelectedIndex = 1;
                var trayDraft = trayPanel.Draft();
                Check(probs, "B-3 指定纸盒算覆盖", trayDraft.HasAny && !string.IsNullOrEmpty(trayDraft.PaperSourceOverride));
                trayBox.SelectedIndex = 0;
                Check(probs, "B-3 跟随全局不算覆盖(HasAny=false)", !trayPanel.Draft().HasAny);
                // Saving while follow-global is selected must leave the row with a null override
                // and not custom.
                trayPanel.DoSave();
                Check(probs, "B-3 保存跟随后行上不自定义", !trayRow.IsCustom && trayRow.Override == null);
            }

            // The follow row still has the Letter override saved earlier. Reset must clear the
            // draft and return the controls to index 0, and the save after it writes null back.
            var resetPanel = new RowParamsPanel(main, follow);
            resetBtn = resetPanel.BoxForTest("BtnRowReset") as Button;
            resetBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(probs, "修整1d 重置清空草稿", !resetPanel.Draft().HasAny);
            paperBox = resetPanel.BoxForTest("RdPaperBox") as ComboBox;
            Check(probs, "修整1d 重置后控件回跟随", paperBox.SelectedIndex == 0);
            resetPanel.DoSave();
            Check(probs, "修整1d 重置+保存后回到跟随全局", follow.Override == null && !follow.IsCustom);

            // 小册子三态置灰
            var bookletPanel = new RowParamsPanel(main, follow);
            bookletBox = bookletPanel.BoxForTest("RdBookletBox") as ComboBox;
            var pagesBox = bookletPanel.BoxForTest("RdPagesBox") as ComboBox;
            var parityBox = bookletPanel.BoxForTest("RdParityBox") as ComboBox;
            // Index 1 turns booklet on and index 2 turns it off for this row. Pages and parity
            // must be disabled only while booklet is on.
            bookletBox.SelectedIndex = 1;
            Check(probs, "⑦ 本行开小册子→版数/奇偶置灰", !pagesBox.IsEnabled && !parityBox.IsEnabled);
            bookletBox.SelectedIndex = 2;
            Check(probs, "⑦ 本行关小册子→恢复可用", pagesBox.IsEnabled && parityBox.IsEnabled);
            bookletBox.SelectedIndex = 0;
            main.ActiveOptions.Booklet = true;
            // RefreshForTest makes the panel re-read the global booklet flag. While it is on, even
            // the follow state disables pages and parity.
            bookletPanel.RefreshForTest();
            Check(probs, "⑦ 全局开小册子时跟随态也置灰(A-2)", !pagesBox.IsEnabled && !parityBox.IsEnabled);
            main.ActiveOptions.Booklet = false;
            bookletPanel.RefreshForTest();
            Check(probs, "⑦ 全局关小册子后恢复可用", pagesBox.IsEnabled && parityBox.IsEnabled);

            // 纸盒缓存
            var printer = main.ActivePrinterName;
            // The first call fills the cache for this printer before the counter is read. After 12
            // more lookups and 4 new dialogs, the count must be unchanged.
            PrintSettingsPanel.PaperSourceNames(printer);
            var enumCalls = PrintSettingsPanel.PaperSourceEnumCalls;
            // 12 repeated lookups plus 4 new dialogs must leave the enumeration count
            // unchanged.
            for (int i = 0; i < 12; i++)
                PrintSettingsPanel.PaperSourceNames(printer);
            for (int i = 0; i < 4; i++)
                new RowParamsPanel(main, follow);
            Check(probs, "B-5 同打印机不再重复枚举纸盒", PrintSettingsPanel.PaperSourceEnumCalls == enumCalls);

            // 列顺序
            var colHeaders = grid.Columns.Select(c => Convert.ToString(c.Header)).ToList();
            Check(probs, "修整1g 参数列仍在列尾",
                colHeaders.Count >= 7 && colHeaders[colHeaders.Count - 1] == Res("s.ColParams"));
            Check(probs, "修整1g 列顺序未动",
                colHeaders[0] == "" && colHeaders[1] == Res("s.ColName") && colHeaders[2] == Res("s.ColType"));

            // Unchecking the row and redrawing must leave its edit button in place. Checked is
            // restored afterwards.
            follow.Checked = false;
            main.UpdateLayoutForTest();
            Check(probs, "F13 勾选与参数入口互不干扰", FindEditButton(root, follow) != null && !follow.Checked);
            follow.Checked = true;

            return probs.Count == 0 ? "通过（弹窗保存/取消/重置 + B-2 两项不进弹窗 + B-3 纸盒两态 + B-5 纸盒缓存 + B-6 百分比联动 + ⑦ 小册子三态置灰 + 修整1 修改按钮主色浅底 + 修整2 份数列 TextBox 限宽 + 修整3 边框像素 + 修整5 列头前后一致 + 修整7 列头与水印）" : "失败：" + string.Join(" | ", probs);
        }
        catch (Exception ex)
        {
            // The failure text includes the full exception with its stack trace, plus the header
            // diagnostic log.
            return "失败：" + ex + "\r\n--- 列头诊断 ---\r\n" + HeaderDiagLog();
        }
    }

    private static RowVm NewRow(MainWindow main, string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // Each row file is a fresh two-page sample in the given folder. Reusing a name would
        // overwrite the file.
        BuildSamplePdf(path, 2);
        return main.AddRowForTest(new PrintJob { FilePath = path, Kind = DocKind.Pdf });
    }

    private static string Res(string key)
    {
        // TryFindResource returns null for a missing key, and Convert.ToString turns that into an
        // empty string. A missing key therefore compares equal only to "".
        return Convert.ToString(Application.Current.TryFindResource(key));
    }

}
