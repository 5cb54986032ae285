/*
 * View model for one row of the job table, raising PropertyChanged for each bound value it
 * changes. On construction it probes the page count, opening PDFs and counting an image as one
 * page. It then derives the page-column text, the range state and the tooltip hint from the
 * effective range text and that total. The typed range, a per-file override, a later page total
 * and a language switch all funnel into RefreshRangeFeedback, which rebuilds the three together.
 * Status text, status kind and the retry flag change together through SetStatus.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BatchPrintCN
{
    /// <summary>
    /// 表格行视图模型。状态与“重试”显式驱动刷新。
    /// </summary>
    public class RowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// From 100 pages up the count uses the short format, e.g. 3 valid of 120 uses
        /// s.RangeCountShortFmt while 3 of 99 uses s.RangeCountFmt.
        /// </summary>
        internal const int WideTotalDigits = 100;
        /// <summary>
        /// At most this many page numbers are passed to PageList for the hint text.
        /// </summary>
        const int BubbleListMax = 8;

        public RowVm(PrintJob job)
        {
            Job = job;
            KindText = FileClassifier.KindText(job.Kind);
            int total;
            // The probe text is kept as the page column's fallback when no range verdict applies.
            _pagePlain = ProbePages(job, out total);
            PageTotal = total;
            RefreshRangeFeedback();
        }

        public PrintJob Job { get; private set; }
        public string Name { get { return Job.Name; } }
        public string KindText { get; private set; }
        public string PagesText { get { return _pagesText; } private set { if (_pagesText != value) { _pagesText = value; OnProp("PagesText"); } } }
        string _pagesText;
        string _pagePlain;
        public string Copies { get { return _copies; } set { if (_copies != value) { _copies = value; OnProp("Copies"); } } }
        string _copies = "1";
        /// <summary>
        /// After notifying, the setter recomputes the verdict, so the page column and hint follow
        /// every edit.
        /// </summary>
        public string RangeText { get { return _rangeText; } set { if (_rangeText != value) { _rangeText = value; OnProp("RangeText"); RefreshRangeFeedback(); } } }
        string _rangeText = "";

        public int PageTotal { get; private set; }
        public RangeMark RangeState { get; private set; }
        public bool IsRangeInvalid { get { return RangeState == RangeMark.Bad || RangeState == RangeMark.UnknownBad; } }
        public string RangeHint { get; private set; }

        void RefreshRangeFeedback()
        {
            // The range judged is whichever text EffectiveOptions.RangeText picks from the
            // override and the row's own entry, so changing the override also changes the verdict.
            RangeVerdict v = RangeVerdict.Build(EffectiveOptions.RangeText(Override, _rangeText), PageTotal);
            RangeState = v.Mark;
            // PagesText notifies only when its value changes, while the other three values are
            // announced unconditionally below.
            PagesText = PagesTextFor(v);
            RangeHint = HintFor(v);
            OnProp("RangeState");
            OnProp("IsRangeInvalid");
            OnProp("RangeHint");
        }

        string PagesTextFor(RangeVerdict v)
        {
            // Ok and Partial show valid-of-total counts and the bad marks show a short error,
            // while every other mark falls back to the plain probed page text.
            switch (v.Mark)
            {
                case RangeMark.Ok:
                case RangeMark.Partial:
                    // Placeholders are filled with Replace rather than string.Format, so a
                    // translated template that lacks a placeholder cannot throw.
                    return (v.Total >= WideTotalDigits ? L("s.RangeCountShortFmt") : L("s.RangeCountFmt"))
                        .Replace("{0}", v.Valid.ToString()).Replace("{1}", v.Total.ToString());
                case RangeMark.Bad:
                case RangeMark.UnknownBad:
                    return L("s.RangeBadShort");
                default:
                    return _pagePlain;
            }
        }

        string HintFor(RangeVerdict v)
        {
            string list = RangeVerdict.PageList(v.Pages, L("s.ListSep"), BubbleListMax);
            string text;
            switch (v.Mark)
            {
                case RangeMark.Ok:
                    text = L("s.RangeTipOkFmt").Replace("{0}", list).Replace("{1}", v.Valid.ToString()).Replace("{2}", v.Total.ToString());
                    break;
                case RangeMark.Partial:
                    text = L("s.RangeTipPartialFmt").Replace("{0}", v.Valid.ToString()).Replace("{1}", list).Replace("{2}", v.Ignored.ToString());
                    break;
                case RangeMark.Bad:
                    text = L("s.RangeTipBadFmt").Replace("{0}", v.Total.ToString());
                    break;
                case RangeMark.UnknownOk:
                    text = L("s.RangeTipUnknownOkFmt").Replace("{0}", list);
                    break;
                case RangeMark.UnknownBad:
                    text = L("s.RangeTipUnknownBad");
                    break;
                default:
                    // An empty range states the known total, or a separate message when the total
                    // is unknown.
                    text = v.TotalKnown ? L("s.RangeTipEmptyFmt").Replace("{0}", v.Total.ToString()) : L("s.RangeTipEmptyUnknown");
                    break;
            }
            // When the verdict sets FullWidth, a second line with the s.RangeTipFullWidth text is
            // appended.
            if (!v.FullWidth) return text;
            return text + "\n" + L("s.RangeTipFullWidth");
        }

        internal void RefreshTextsForLanguage()
        {
            RefreshRangeFeedback();
        }

        public bool Checked { get { return _checked; } set { if (_checked != value) { _checked = value; OnProp("Checked"); } } }
        bool _checked = true;
        string _status = "";
        public string Status { get { return _status; } private set { if (_status != value) { _status = value; OnProp("Status"); } } }
        public bool CanRetry { get; private set; }
        /// <summary>状态的色相语义。</summary>
        public RowStatusKind StatusKind { get; private set; }

        public void SetStatus(string text, bool retry, RowStatusKind kind = RowStatusKind.Plain)
        {
            // Each flag is announced only if it actually changed; Status is assigned last and
            // notifies on its own change.
            if (CanRetry != retry) { CanRetry = retry; OnProp("CanRetry"); }
            if (StatusKind != kind) { StatusKind = kind; OnProp("StatusKind"); }
            Status = text;
        }

        /// <summary>True while the per-file options have been edited away from the list layout.</summary>
        public bool IsCustom { get { return Override != null && Override.HasAny; } }
        public PerFileOverride Override { get; set; }
        public void NotifyOverrideChanged()
        {
            // An override left with nothing set collapses to null, so IsCustom turns false and the
            // list settings apply again.
            if (Override != null && !Override.HasAny) Override = null;
            OnProp("IsCustom");
            RefreshRangeFeedback();
        }
        /// <summary>用户在“本文件设置”里显式“恢复通用参数”。</summary>
        public void ClearOverride()
        {
            Override = null;
            OnProp("IsCustom");
            RefreshRangeFeedback();
        }

        internal void SetTotalPages(int n)
        {
            // Non-positive or unchanged counts are ignored, so a failed later count cannot erase a
            // known total.
            if (n <= 0 || n == PageTotal) return;
            PageTotal = n;
            _pagePlain = n.ToString() + " 页";
            RefreshRangeFeedback();
        }

        static string ProbePages(PrintJob job, out int total)
        {
            total = 0;
            try
            {
                // A password-protected PDF yields "需密码" with total 0, while other failures and
                // other kinds yield "—", also with total 0.
                if (job.Kind == DocKind.Pdf)
                {
                    using (PdfiumFile pdf = PdfiumFile.Open(job.FilePath))
                    {
                        total = pdf.PageCount;
                        return total.ToString() + " 页";
                    }
                }
                if (job.Kind == DocKind.Image)
                {
                    total = 1;
                    return "1 页";
                }
            }
            catch (PdfPasswordRequiredException) { return "需密码"; }
            catch { }
            return "—";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnProp(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }

        /// <summary>
        /// Uses the same key-as-fallback lookup as the password dialog, so missing strings show
        /// their key.
        /// </summary>
        static string L(string key)
        {
            try { return (System.Windows.Application.Current != null ? System.Windows.Application.Current.TryFindResource(key) : null) as string ?? key; }
            catch { return key; }
        }
    }
}
