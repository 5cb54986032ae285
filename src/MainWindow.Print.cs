/*
 * Drives a print run from the main window: OnStart picks the rows, loops the task plan through
 * ConfirmPlanAsync until the user starts or cancels, merges per-row copies, ranges and overrides
 * into each PrintJob, and RunJobsAsync hands the jobs one at a time to a BatchPrinter on a
 * background thread. Progress callbacks are marshalled back to the dispatcher to update row status
 * and the progress line, and each finished file is written to history and, on success, watched in
 * the printer queue. FinishPrint ends every run: it unlocks controls, keeps unprinted rows in
 * _remaining so the next Start resumes them, and may write a report. _busy, _stopRequested and the
 * progress counters are shared by the start, stop, retry and closing handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace BatchPrintCN
{
    // 打印流程：规划 → 逐个打印（后台线程）→ 进度 / 停止 / 收尾 / 历史 / 关窗
    public partial class MainWindow
    {
        /// <summary>
        /// ModifySettings maps to ShowSettingsThenPlan, Confirmed to Start, and every other
        /// outcome, cancel included, to CloseToHome, which ConfirmPlanAsync turns into false.
        /// </summary>
        public enum PlanStep { ShowSettingsThenPlan, CloseToHome, Start }

        /// <summary>规划框的三个按钮直接决定下一步。</summary>
        public static PlanStep NextPlanStep(TaskPlanOutcome o)
            => o == TaskPlanOutcome.ModifySettings ? PlanStep.ShowSettingsThenPlan
             : o == TaskPlanOutcome.Confirmed ? PlanStep.Start : PlanStep.CloseToHome;

        /// <summary>
        /// True from SetControlsBusy(true) until FinishPrint; OnStart and OnRetry return early
        /// while it is set, and OnStop does nothing while it is clear.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Checked only before each file in RunJobsAsync, so a stop lets the current file finish;
        /// it is cleared at the start and at the end of every run.
        /// </summary>
        volatile bool _stopRequested;
        /// <summary>
        /// Set once the window is really exiting, so OnClosing skips the prompt and minimise
        /// handling when Close is called again.
        /// </summary>
        bool _exiting;
        string _templateName;
        /// <summary>上一轮停下时还没打的行；再点开始即续打。</summary>
        List<RowVm> _remaining;
        /// <summary>
        /// Rows of the current or last run, used for the report and as the first place
        /// OnPrintProgress looks up a file name.
        /// </summary>
        List<RowVm> _runRows = new List<RowVm>();
        string _runPrinter;
        /// <summary>
        /// The shown position is _progressBase + _runDone; the base counts files finished in
        /// earlier rounds of a stopped run, e.g. total 10, base 6, runDone 2 puts the bar at 8.
        /// </summary>
        int _progressTotal, _progressBase, _runDone, _failCount;
        /// <summary>
        /// Seconds per finished file for the ETA; cleared at each run start and whenever the total
        /// drops to zero or below.
        /// </summary>
        readonly List<double> _samples = new List<double>();
        string _progressText = "";
        Run _failRun;
        readonly DispatcherTimer _queueTimer;
        /// <summary>
        /// Successfully printed rows with their printer and hand-off time, polled by OnQueueTick
        /// until each job completes, fails or goes unseen for over a minute.
        /// </summary>
        readonly List<(RowVm Row, string Printer, DateTime Since)> _queueWatch = new List<(RowVm, string, DateTime)>();

        // ========= 规划 =========

        /// <summary>把行上的逐文件参数（同一实例）、列表份数与页码范围并入作业。</summary>
        public void MergeOverrides(IEnumerable<RowVm> rows)
        {
            foreach (var r in rows)
            {
                // The row's override instance itself is stored on the job, so later edits to it
                // show up in the job too.
                r.Job.Override = r.Override;
                r.Job.PageRange = r.RangeText;
                // The list cell passes through ParseCopies first, so a blank or non-numeric cell
                // counts as 1 before EffectiveOptions.Copies combines it with the override.
                r.Job.Copies = EffectiveOptions.Copies(r.Override, ParseCopies(r.Copies));
            }
        }

        /// <summary>
        /// Clamps to 1–999 and falls back to 1: "0" gives 1, " 1500 " gives 999, "abc" gives 1.
        /// </summary>
        static int ParseCopies(string text)
            => int.TryParse((text ?? "").Trim(), out var n) ? Math.Max(1, Math.Min(999, n)) : 1;

        /// <summary>已勾选的行按生效参数（含份数）分组，一组一张任务卡。</summary>
        public List<TaskPlanGroup> BuildTaskPlan(IEnumerable<RowVm> rows, string printer)
        {
            var groups = new List<TaskPlanGroup>();
            // Only checked rows are planned, even when the caller passes unchecked ones.
            foreach (var r in rows.Where(r => r.Checked))
            {
                var eff = EffectiveOptions.Resolve(ActiveOptions, r.Override);
                int copies = EffectiveOptions.Copies(r.Override, ParseCopies(r.Copies));
                string mark = CustomMark(r.Override);
                // Rows whose resolved settings summary, copies and custom mark are all equal share
                // one group; groups keep the order in which their first row appeared.
                string key = eff.Summary() + "|" + copies + "|" + mark;
                var g = groups.FirstOrDefault(x => x.Key == key);
                if (g == null)
                {
                    g = new TaskPlanGroup { Key = key, Header = printer + " · " + Fmt("s.PlanCopiesFmt", copies) + " · " + eff.Summary() + mark };
                    groups.Add(g);
                }
                g.Files.Add(r.Name);
                g.Jobs.Add(r.Job);
            }
            return groups;
        }

        /// <summary>组头上的「自定义」标注，列出改过的字段；没有覆盖时为空串。</summary>
        public string CustomMark(PerFileOverride ov)
        {
            if (ov == null || !ov.HasAny) return "";
            return Fmt("s.PlanCustomFmt", string.Join(L("s.ListSep"), ov.CustomFields(L)));
        }

        /// <summary>显示规划；「修改设置」→ 打开打印设置后按新参数重新规划；取消 → false；确认 → true。</summary>
        public async Task<bool> ConfirmPlanAsync(List<RowVm> rows, string printer,
            Func<List<TaskPlanGroup>, Task<TaskPlanOutcome>> showPlan, Func<Task> openSettings)
        {
            // After ModifySettings the plan is rebuilt from the same rows, so settings changed in
            // the dialog show up; the loop ends only on Start or any other outcome.
            while (true)
            {
                var outcome = await showPlan(BuildTaskPlan(rows, printer));
                switch (NextPlanStep(outcome))
                {
                    case PlanStep.ShowSettingsThenPlan: await openSettings(); break;
                    case PlanStep.Start: return true;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// The summary line passes the total file count across all groups and the number of groups.
        /// </summary>
        Task<TaskPlanOutcome> ShowPlanAsync(List<TaskPlanGroup> groups)
            => TaskPlanPanel.ShowPlanAsync(this, groups,
                Fmt("s.PlanSummaryFmt", groups.Sum(g => g.Files.Count), groups.Count),
                ActiveOptions.Summary(), _templateName);

        // ========= 开始 / 停止 =========

        async void OnStart(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var printer = ActivePrinterName;
            // An empty printer name stops the run with a message before any plan is shown.
            if (printer.Length == 0)
            {
                System.Windows.MessageBox.Show(this, L("s.MsgSelectPrinter"), L("s.Hint"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 上一轮停下留有剩余 → 续打剩余；否则打本次勾选的行。
            // 续打时取消勾选的行不再打。
            if (_remaining != null) _remaining = _remaining.Where(r => r.Checked && _rows.Contains(r)).ToList();
            // Rows removed from the list or unchecked since the stop have been dropped; if none
            // are left, this becomes a fresh run over the currently checked rows.
            bool resume = _remaining != null && _remaining.Count > 0;
            var rows = resume ? _remaining.ToList() : _rows.Where(r => r.Checked).ToList();
            // Nothing to print shows a toast and leaves all state unchanged.
            if (rows.Count == 0) { ToastAlert.ShowInfo(L("s.MsgNoChecked"), this); return; }
            // Cancelling the plan returns without touching _remaining, so the stopped run can
            // still be resumed later.
            if (!await ConfirmPlanAsync(rows, printer, ShowPlanAsync, OpenPrintSetupAsync)) return;
            List<PrintJob> jobs;
            // Resuming keeps the earlier total and lets TakeRemainingJobs set the base and
            // re-merge the rows.
            if (resume) jobs = TakeRemainingJobs();
            else
            {
                MergeOverrides(rows);
                // A fresh run restarts the progress line: total = rows to print, base 0.
                _progressTotal = rows.Count;
                _progressBase = 0;
                jobs = rows.Select(r => r.Job).ToList();
            }
            await RunJobsAsync(jobs, printer);
        }

        async void OnRetry(object sender, RoutedEventArgs e)
        {
            // The row comes from the button's Tag; without a RowVm there, or with no printer
            // chosen, the click is ignored.
            if (_busy || (sender as FrameworkElement)?.Tag is not RowVm row || ActivePrinterName.Length == 0) return;
            MergeOverrides(new[] { row });
            // Retrying one row discards any unprinted rows kept from a stopped run, so Start
            // afterwards begins a fresh run.
            _remaining = null;
            _progressTotal = 1;
            _progressBase = 0;
            await RunJobsAsync(new List<PrintJob> { row.Job }, ActivePrinterName);
        }

        /// <summary>当前文件打完即停；其余留给续打。</summary>
        void OnStop(object sender, RoutedEventArgs e)
        {
            if (!_busy) return;
            _stopRequested = true;
            // Disabled so the stop cannot be clicked twice; SetControlsBusy re-enables it at the
            // next run start.
            BtnStop.IsEnabled = false;
            ToastAlert.ShowInfo(L("s.MsgStopAfterCurrent"), this);
        }

        /// <summary>续打：按此刻的行内容重新取份数与逐文件参数；进度基线 = 总数 − 剩余。</summary>
        public List<PrintJob> TakeRemainingJobs()
        {
            var rows = _remaining ?? new List<RowVm>();
            _remaining = null;
            // Files already done count as total minus what remains, e.g. total 10 with 4 left
            // gives base 6; Math.Max keeps it at 0 if the list outgrew the total.
            _progressBase = Math.Max(0, _progressTotal - rows.Count);
            MergeOverrides(rows);
            return rows.Select(r => r.Job).ToList();
        }

        /// <summary>逐个文件交给 BatchPrinter（后台线程），每个文件之间检查停止请求。</summary>
        async Task RunJobsAsync(List<PrintJob> jobs, string printer)
        {
            SetControlsBusy(true);
            _stopRequested = false;
            _runPrinter = printer;
            // Jobs are matched to rows by reference, so a job whose row has left the list still
            // prints but gets no status, report line or progress lookup.
            _runRows = jobs.Select(RowOf).Where(r => r != null).ToList();
            _failCount = 0;
            _samples.Clear();
            SetProgress(_progressTotal, _progressBase, 0);
            foreach (var r in _runRows) r.SetStatus("", false);
            // The progress callback runs on the worker thread and is posted to the dispatcher with
            // BeginInvoke; AskPdfPassword is also passed in and hops back to the UI thread itself.
            var printerEngine = new BatchPrinter(printer, ActiveOptions, FileLogger.Write,
                p => Dispatcher.BeginInvoke(new Action(() => OnPrintProgress(p))), AskPdfPassword);
            int ok = 0, fail = 0;
            var left = new List<PrintJob>(jobs);
            // The stop flag is read only here, between files, so a stop never cuts a file short.
            while (left.Count > 0 && !_stopRequested)
            {
                var job = left[0];
                var row = RowOf(job);
                row?.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                var sw = Stopwatch.StartNew();
                PrintRunResult r;
                // Each call gets a one-job list so the loop can check for a stop between files; an
                // exception is logged and counted as one failure.
                try { r = await Task.Run(() => printerEngine.Run(new List<PrintJob> { job })); }
                catch (Exception ex)
                {
                    FileLogger.Write("打印异常：" + job.Name + " " + ex);
                    r = new PrintRunResult { Fail = 1 };
                }
                // The job is removed before its outcome is counted, so left holds only jobs never
                // started; a failed or thrown job is not put back for resume.
                left.RemoveAt(0);
                bool success = r.Ok > 0;
                if (success) ok++; else fail++;
                FinishRow(row, job, success);
                _samples.Add(sw.Elapsed.TotalSeconds);
                // SetProgress stores runDone, so passing _runDone + 1 advances the count by one
                // per file.
                SetProgress(_progressTotal, _progressBase, _runDone + 1);
            }
            // When the loop ended on a stop, Remaining carries the untouched jobs for resume.
            FinishPrint(new PrintRunResult { Ok = ok, Fail = fail, Remaining = left });
        }

        /// <summary>
        /// Null when the job's row is no longer in the list; callers guard for that.
        /// </summary>
        RowVm RowOf(PrintJob job) => _rows.FirstOrDefault(r => ReferenceEquals(r.Job, job));

        /// <summary>一个文件打完：定行状态、记历史、交给队列监视。</summary>
        void FinishRow(RowVm row, PrintJob job, bool success)
        {
            if (row != null)
            {
                // A failure is counted here only if no Failed status was already set for the row,
                // which OnPrintProgress does when the engine reports a failure.
                if (!success)
                {
                    // 引擎已报过失败（带原因）就不重复计数。
                    if (row.StatusKind != RowStatusKind.Failed) { _failCount++; row.SetStatus(L("s.StatusFailedRow"), true, RowStatusKind.Failed); }
                }
                else if (row.StatusKind != RowStatusKind.RangeInvalid)
                {
                    // A success keeps a RangeInvalid status set during printing; otherwise a
                    // content-overflow warning takes precedence over the plain Done text.
                    if (OverflowStatusText(job, out var warn)) row.SetStatus(warn, false, RowStatusKind.ContentOverflow);
                    else row.SetStatus(L("s.StatusDoneRow"), false, RowStatusKind.Done);
                }
                // Only successful rows that still have a list row are handed to the queue watch,
                // and the timer is started for them.
                if (success) { _queueWatch.Add((row, _runPrinter, DateTime.Now)); _queueTimer.Start(); }
            }
            // History is written for every job, rowless ones included (page count 0), and a write
            // error is only logged so the run continues.
            try
            {
                SqliteStore.InsertHistory(new PrintRecord
                {
                    Name = job.Name,
                    Ext = Path.GetExtension(job.FilePath ?? "").ToLowerInvariant(),
                    Copies = job.Copies,
                    Pages = row?.PageTotal ?? 0,
                    Success = success,
                    Time = DateTime.Now,
                    Printer = _runPrinter,
                    Engine = job.Kind == DocKind.Pdf || job.Kind == DocKind.Image ? null : "com",
                    SourceFolder = Path.GetDirectoryName(job.FilePath ?? "")
                });
            }
            catch (Exception ex) { FileLogger.Write("写历史失败：" + ex.Message); }
        }

        /// <summary>打印结束的唯一出口：解锁窗口、留剩余待续打、写报告、弹提示。</summary>
        void FinishPrint(PrintRunResult result)
        {
            // A null result counts as nothing printed and nothing left.
            var left = result?.Remaining ?? new List<PrintJob>();
            var rest = left.Select(RowOf).Where(r => r != null).ToList();
            // Null rather than an empty list when nothing is left, so the next Start begins a
            // fresh run.
            _remaining = rest.Count > 0 ? rest : null;
            SetControlsBusy(false);
            _stopRequested = false;
            // Progress is cleared only when nothing is left; after a stop the bar stays where it
            // halted so a resume continues from there.
            if (_remaining == null) SetProgress(0, 0, 0);
            int ok = result?.Ok ?? 0, fail = result?.Fail ?? 0;
            // The report is written only when the setting is on and the run had at least one list
            // row.
            if (SettingsService.PrintReport && _runRows.Count > 0) WriteReport(ok, fail, left.Count);
            // A stop takes precedence over the failure toast and the failure toast over success; a
            // run with no ok, no failure and nothing left shows no toast.
            if (left.Count > 0) ToastAlert.ShowInfo(Fmt("s.MsgStoppedFmt", left.Count), this);
            else if (fail > 0) ToastAlert.ShowError(Fmt("s.MsgPrintDoneFmt", ok, fail), this);
            else if (ok > 0) ToastAlert.ShowSuccess(Fmt("s.MsgPrintDoneFmt", ok, fail), this);
            _history.Refresh();
        }

        void WriteReport(int ok, int fail, int left)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(Fmt("s.ReportTitleFmt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), _runPrinter));
                sb.AppendLine(Fmt("s.MsgPrintDoneFmt", ok, fail));
                if (left > 0) sb.AppendLine(Fmt("s.MsgStoppedFmt", left));
                // One tab-separated line per run row: name, pages, copies and the final status
                // text.
                foreach (var r in _runRows) sb.AppendLine(r.Name + "\t" + r.PagesText + "\t" + r.Copies + "\t" + r.Status);
                Directory.CreateDirectory(SettingsService.ReportDirectory);
                var path = Path.Combine(SettingsService.ReportDirectory, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // UTF8Encoding(true) writes a byte-order mark so the text opens as UTF-8.
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
                FileLogger.Write("打印报告：" + path);
            }
            catch (Exception ex) { FileLogger.Write("写打印报告失败：" + ex.Message); }
        }

        /// <summary>加密 PDF：在界面线程弹密码框，取消返回 null（该文件按失败处理）。</summary>
        string AskPdfPassword(string fileName)
        {
            // Called from the worker thread; Invoke blocks it until the dialog closes, and a
            // cancel returns null.
            return Dispatcher.Invoke(() =>
            {
                var w = new PdfPasswordWindow(fileName, null);
                // An owner is set only while this window is visible, as WPF requires.
                if (IsVisible) w.Owner = this;
                return w.ShowDialog() == true ? w.Password : null;
            });
        }

        // ========= 上锁 =========

        void SetControlsBusy(bool busy)
        {
            _busy = busy;
            // Controls are found by name from LockNames; a name with no matching UIElement is
            // skipped.
            foreach (var n in LockNames) if (FindName(n) is UIElement el) el.IsEnabled = !busy;
            BtnStop.IsEnabled = busy;
            // 行内勾选、份数、范围、修改、重试与表头全选都绑在 PrintLock.Idle 上；表格本身不锁，照常滚动。
            PrintLock.Instance.Set(busy);
            // Dropping files is blocked while a run is in progress.
            AllowDrop = !busy;
            _settings.SetPrinterControlsEnabled(!busy);
        }

        // ========= 进度 =========

        void OnPrintProgress(PrintProgress p)
        {
            if (p == null) return;
            // Rows are matched by file name, first among the run's rows and then the whole list,
            // so with duplicate names the first match gets the status.
            var row = _runRows.FirstOrDefault(r => r.Name == p.FileName) ?? _rows.FirstOrDefault(r => r.Name == p.FileName);
            switch (p.Stage)
            {
                case PrintStage.Failed:
                    // Counting here is what lets FinishRow skip a second count for the same row.
                    _failCount++;
                    if (!string.IsNullOrEmpty(p.Reason)) FileLogger.Write(p.FileName + "：" + p.Reason);
                    row?.SetStatus(string.IsNullOrEmpty(p.Reason) ? L("s.StatusFailedRow") : p.Reason, true, RowStatusKind.Failed);
                    break;
                case PrintStage.Skipped:
                    row?.SetStatus(L("s.StatusSkipped"), false);
                    break;
                case PrintStage.EngineWorking:
                case PrintStage.Printing:
                    if (row == null) break;
                    // 转换或开打时才知道总页数：回填页数列，范围无效 / 部分超出随即上屏。
                    if (p.Pages > 0) row.SetTotalPages(p.Pages);
                    // Once the page total is known, an invalid or partly out-of-range page range
                    // is shown at once; otherwise an engine reason is shown as a content-overflow
                    // note.
                    if (p.Pages > 0 && (row.IsRangeInvalid || row.RangeState == RangeMark.Partial)) MarkRangeOutcome(row);
                    else if (!string.IsNullOrEmpty(p.Reason)) row.SetStatus(p.Reason, false, RowStatusKind.ContentOverflow);
                    else if (row.StatusKind != RowStatusKind.RangeInvalid) row.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                    break;
                case PrintStage.Done:
                    // Done lets MarkRangeOutcome choose between the range-invalid note and the
                    // plain Done status.
                    if (row != null) MarkRangeOutcome(row);
                    break;
                default:
                    row?.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
                    break;
            }
            // The progress line is refreshed for every callback, even when no row matched.
            RefreshProgressText();
        }

        /// <summary>没有有效页码 → 黄字提示（引擎按全部页打印）；部分超出 → 照打并在日志记一行。</summary>
        void MarkRangeOutcome(RowVm row)
        {
            // An invalid range is not an error (the error flag is false): the status shows the
            // page total, and it counts as success in FinishRow.
            if (row.IsRangeInvalid)
            {
                row.SetStatus(Fmt("s.StatusRangeInvalidFmt", row.PageTotal), false, RowStatusKind.RangeInvalid);
                return;
            }
            // A partial range is logged only while the row is not yet Done, so a repeated Done
            // callback does not log it twice.
            if (row.RangeState == RangeMark.Partial && row.StatusKind != RowStatusKind.Done)
            {
                // The ignored pages are recomputed from the effective range text against the page
                // total just reported.
                var v = RangeVerdict.Build(EffectiveOptions.RangeText(row.Override, row.RangeText), row.PageTotal);
                FileLogger.Write(row.Name + "：" + Fmt("s.LogRangeIgnored", v.Ignored));
            }
            row.SetStatus(L("s.StatusDoneRow"), false, RowStatusKind.Done);
        }

        /// <summary>
        /// A total of zero or below also clears the failure count and time samples; the bar's
        /// Maximum stays at least 1 so an empty run draws an empty bar.
        /// </summary>
        void SetProgress(int total, int baseDone, int runDone)
        {
            _progressTotal = total;
            _progressBase = baseDone;
            _runDone = runDone;
            if (total <= 0) { _failCount = 0; _samples.Clear(); }
            Progress.Maximum = Math.Max(1, total);
            // Capped at the total, e.g. total 10, base 6, runDone 2 sets the value to 8.
            Progress.Value = Math.Min(total, baseDone + runDone);
            RefreshProgressText();
        }

        /// <summary>「第 X / N 个 · 预计剩余 ≈ … · 失败 Z」；失败数单独一个 Run，自带状态红。</summary>
        void RefreshProgressText()
        {
            ProgressText.Inlines.Clear();
            _failRun = null;
            if (_progressTotal <= 0) { _progressText = ""; return; }
            // The file number is the one now printing: total 10, base 6, runDone 2 shows 9 / 10;
            // after the last file the cap keeps it at 10 / 10.
            var parts = new List<string> { Fmt("s.ProgCount", Math.Min(_progressTotal, _progressBase + _runDone + 1), _progressTotal) };
            // Files not yet finished: total − base − runDone, e.g. 10 − 6 − 2 = 2.
            var eta = EtaText(_progressTotal - _progressBase - _runDone);
            if (eta != null) parts.Add(eta);
            ProgressText.Inlines.Add(new Run(string.Join(" · ", parts)));
            // Plain-text copy of the inlines, kept for the test hook.
            _progressText = string.Join(" · ", parts);
            if (_failCount > 0)
            {
                var failText = Fmt("s.ProgFail", _failCount);
                ProgressText.Inlines.Add(new Run(" · "));
                _failRun = new Run(failText);
                // A resource reference makes the colour follow the brush when the theme resource
                // changes.
                _failRun.SetResourceReference(TextElement.ForegroundProperty, "StatusFailTextBrush");
                ProgressText.Inlines.Add(_failRun);
                _progressText += " · " + failText;
            }
        }

        /// <summary>至少两个单文件耗时样本且彼此接近（变异系数 ≤ 0.5）才给预估；宁缺勿错。</summary>
        string EtaText(int left)
        {
            if (left <= 0 || _samples.Count < 2) return null;
            double mean = _samples.Average();
            // Population standard deviation; e.g. samples 2 s and 3 s give mean 2.5, deviation 0.5
            // and a ratio of 0.2, which passes.
            double sd = Math.Sqrt(_samples.Sum(s => (s - mean) * (s - mean)) / _samples.Count);
            if (mean <= 0 || sd / mean > 0.5) return null;
            double sec = Math.Round(mean * left);
            // With mean 2.5 s and 4 files left, 10 s is shown in seconds; 40 files left give 100
            // s, shown as Ceiling(100 / 60) = 2 minutes.
            var span = sec < 60 ? Fmt("s.EtaSecFmt", sec) : Fmt("s.EtaMinFmt", Math.Ceiling(sec / 60));
            return Fmt("s.ProgEtaFmt", span);
        }

        // ========= 系统队列状态（只读轮询） =========

        async void OnQueueTick(object sender, EventArgs e)
        {
            // The timer is stopped during polling so a slow poll cannot overlap the next tick, and
            // it restarts only while something is still watched.
            if (_queueWatch.Count == 0) { _queueTimer.Stop(); return; }
            _queueTimer.Stop();
            // Iterates a copy because entries are removed inside the loop.
            foreach (var w in _queueWatch.ToList())
            {
                // Polling runs off the UI thread, matching the job by printer and row name.
                var st = await Task.Run(() => QueueMonitor.PollJobStatus(w.Printer, w.Row.Name));
                // 认不到作业：超过 1 分钟就不再盯（保持已完成状态）。
                if (st == null) { if (DateTime.Now - w.Since > TimeSpan.FromMinutes(1)) _queueWatch.Remove(w); continue; }
                // Completed jobs leave the watch and failed ones mark the row failed with the
                // queue reason; any other state stays watched without changing the row.
                if (st.State == QueueState.Completed) _queueWatch.Remove(w);
                else if (st.State == QueueState.Failed)
                {
                    _queueWatch.Remove(w);
                    w.Row.SetStatus(QueueReasonText(st.Reason), true, RowStatusKind.Failed);
                }
            }
            if (_queueWatch.Count > 0) _queueTimer.Start();
        }

        /// <summary>
        /// Any reason other than PaperOut or Offline is shown as a blocked queue.
        /// </summary>
        static string QueueReasonText(QueueReason r) => r switch
        {
            QueueReason.PaperOut => L("s.QueuePaperOut"),
            QueueReason.Offline => L("s.QueueOffline"),
            _ => L("s.QueueBlocked"),
        };

        // ========= 内容超界状态文案 =========

        /// <summary>单页超界报第几页；多页报数量；仅源文档体检发现时报超出毫米数。没体检（Diag 为空）或没问题返回 false。</summary>
        public static bool OverflowStatusText(PrintJob job, out string text)
        {
            // The text is empty whenever the method returns false.
            text = "";
            var d = job?.Diag;
            if (d == null) return false;
            var scan = d.Overflow;
            // A page overflow found in the output takes precedence over a wide source layout.
            if (scan != null && scan.HasOverflow)
            {
                // Pages 只列有问题的页，单页时就是它的页码。
                if (scan.OverflowPageCount == 1) text = Fmt("s.StatusOverflowOneFmt", scan.Pages[0].PageNumber);
                else text = Fmt("s.StatusOverflowManyFmt", scan.OverflowPageCount);
                return true;
            }
            var src = d.SourceLayout;
            if (src != null && src.Found)
            {
                // Millimetres are shown with one decimal, e.g. 12.34 becomes "12.3".
                text = Fmt("s.StatusSourceWideFmt", src.OverMm.ToString("0.0"));
                return true;
            }
            return false;
        }

        // ========= 关窗 =========

        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once exiting, later Close calls go through with no prompt.
            if (_exiting) return;
            var mode = SettingsService.CloseBehavior;
            if (mode == CloseBehavior.Ask)
            {
                // The prompt is told whether a run is in progress; cancelling it keeps the window
                // open, and Remember stores the choice for next time.
                var r = ClosePromptWindow.Show(this, _busy);
                if (r.Cancelled) { e.Cancel = true; return; }
                if (r.Remember) SettingsService.SetCloseBehavior(r.Choice);
                mode = r.Choice;
            }
            if (mode == CloseBehavior.Minimize)
            {
                // Minimising cancels the close and hides the window to the tray, so any run keeps
                // going.
                e.Cancel = true;
                TrayIcon.HideToTray(this);
                return;
            }
            // 真退出：打印中则在当前文件后停下。
            _exiting = true;
            // Stops a running loop from starting another file as the window closes.
            _stopRequested = true;
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Unhooks the settings events this window subscribed to and stops queue polling when
            // the window is gone.
            SettingsService.LanguageChanged -= OnLanguageChanged;
            SettingsService.LastPrinterChanged -= OnLastPrinterChanged;
            _queueTimer.Stop();
            TrayIcon.Dispose();
        }

        /// <summary>托盘菜单「退出」：不再询问，直接退出。</summary>
        void OnTrayExit()
        {
            // _exiting is set before Close so OnClosing neither asks nor minimises to the tray,
            // then the whole application is shut down.
            _exiting = true;
            _stopRequested = true;
            Close();
            Application.Current?.Shutdown();
        }

        // ========= 自检入口 =========

        internal void SetControlsBusyForTest(bool busy) => SetControlsBusy(busy);
        /// <summary>
        /// Test hooks reach private state directly; they expose fields and call private methods
        /// without any extra checks.
        /// </summary>
        internal bool PrintBusyForTest => _busy;
        internal void FinishPrintForTest(PrintRunResult r) => FinishPrint(r);
        internal void SetProgressForTest(int total, int baseDone, int runDone) => SetProgress(total, baseDone, runDone);
        internal string ProgressTextForTest => _progressText;
        internal Color? ProgressFailColorForTest => (_failRun?.Foreground as SolidColorBrush)?.Color;
        /// <summary>
        /// Each sample change refreshes the progress text so the ETA can be checked at once.
        /// </summary>
        internal void AddFileSampleForTest(double sec) { _samples.Add(sec); RefreshProgressText(); }
        internal void ResetFileSamplesForTest() { _samples.Clear(); RefreshProgressText(); }
        internal void PrintProgressForTest(PrintProgress p) => OnPrintProgress(p);
        /// <summary>
        /// The setter writes the field alone and refreshes no text, unlike SetProgress.
        /// </summary>
        internal int ProgressTotalForTest { get => _progressTotal; set => _progressTotal = value; }
        internal int ProgressBaseForTest => _progressBase;
        internal void SetRemainingForTest(List<RowVm> rows) => _remaining = rows;
    }
}
