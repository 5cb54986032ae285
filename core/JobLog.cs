/*
 * Builds the per-file log lines the print engine writes: the job summary, the conversion line, the
 * overflow warnings from the PDF scan and the source-layout warning. It only formats strings; the
 * scanners supply the measurements and BatchPrinter decides when each line is written. Page sizes
 * arrive in points and are converted to millimetres before PageOverflowScanner.PaperText names
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BatchPrintCN;

/// <summary>引擎逐文件写进日志的行：作业摘要行、转换行、两级超界警告与源文档版面体检警告。</summary>
public static class JobLog
{
    /// <summary>
    /// Millimetres per PDF point: 25.4 mm per inch over 72 points per inch, about 0.353.
    /// </summary>
    const double MmPerPt = 25.4 / 72.0;

    /// <summary>作业摘要行：类型/引擎/页数/纸张方向/缩放生效值/黑白彩色/份数/打印机/结果。</summary>
    public static string Summary(PrintJob job, PrintOptions opt, string engine, int pages, int copies, string printer, string result)
    {
        // Auto orientation is logged as auto, not as the orientation the printed sheets ended up
        // using.
        string orient = opt.Orientation == OrientationMode.Portrait ? "纵向" : opt.Orientation == OrientationMode.Landscape ? "横向" : "自动方向";
        string scale = opt.EffectiveScale switch
        {
            ScaleMode.None => "实际大小",
            ScaleMode.Shrink => "缩小以适合",
            ScaleMode.Stretch => "适合宽度",
            ScaleMode.Custom => "自定义 " + opt.ScalePercent + "%",
            _ => "适合页面",
        };
        // The paper falls back to the PaperKind name when the display name is null.
        return "作业摘要：" + job.Name + "｜类型 " + FileClassifier.KindText(job.Kind) + "｜引擎 " + (string.IsNullOrEmpty(engine) ? "-" : engine)
            + "｜" + pages + " 页｜纸张 " + (opt.PaperDisplayName ?? opt.Paper.ToString()) + " " + orient + "｜缩放 " + scale
            + "｜" + (opt.Color == ColorMode.BlackWhite ? "黑白" : "彩色") + "｜" + copies + " 份｜打印机 " + printer + "｜结果 " + result;
    }

    /// <summary>转换行：引擎、耗时与转换出的页数和页面尺寸。</summary>
    public static string Conversion(string engine, TimeSpan elapsed, int pages, SizeF pagePt)
    {
        return "转换完成：引擎 " + engine + "，用时 " + elapsed.TotalSeconds.ToString("0.0") + " 秒，" + pages + " 页，页面 "
            + PageOverflowScanner.PaperText(pagePt.Width * MmPerPt, pagePt.Height * MmPerPt);
    }

    /// <summary>PDF 墨迹体检的警告行，每个级别一行（越出页面 / 进入不可打印带），措辞分开；没有问题页返回空表。</summary>
    public static List<string> OverflowWarnings(OverflowScan scan)
    {
        var lines = new List<string>();
        // A null scan and a scan without overflow both return an empty list, so callers can loop
        // without checking.
        if (scan == null || !scan.HasOverflow) return lines;
        var beyond = scan.Pages.Where(p => p.Kind == PageOverflowKind.BeyondPage).ToList();
        var near = scan.Pages.Where(p => p.Kind == PageOverflowKind.NearEdge).ToList();
        if (beyond.Count > 0)
            lines.Add("内容超界（越出页面）：" + PageList(beyond) + "有内容画到了页面之外，超出部分不会打印出来，请回源文档调整版面");
        if (near.Count > 0)
        {
            // Names the deepest NearEdge page; ties keep the earlier page because
            // OrderByDescending is stable.
            PageOverflow worst = near.OrderByDescending(p => p.MaxMm).First();
            lines.Add("内容贴边（进入页边 " + PageOverflowScanner.BandMm.ToString("0") + "mm 不可打印带）：" + PageList(near)
                + "最深在第 " + worst.PageNumber + " 页" + worst.WorstEdgeText + " " + worst.MaxMm.ToString("0.0") + "mm，打印机可能裁切这部分内容（"
                + scan.PaperText + "）");
        }
        return lines;
    }

    /// <summary>源文档版面体检警告：表宽/版心宽/超出量与处置建议；没发现问题返回 null。</summary>
    public static string SourceLayoutWarning(SourceLayoutFinding f)
    {
        if (f == null || !f.Found) return null;
        return "源文档版面体检：第 " + f.OffendingTable + " 张表格宽 " + f.WidestTableMm.ToString("0.0") + "mm，版心宽 "
            + f.TextWidthMm.ToString("0.0") + "mm，超出 " + f.OverMm.ToString("0.0") + "mm（" + f.PageText
            + "），右侧内容可能被裁切。建议在 Word 中选中该表格，用「自动调整 → 根据窗口调整表格」后再打印";
    }

    static string PageList(List<PageOverflow> pages)
    {
        const int max = 10;
        // Lists at most ten page numbers; e.g. 14 pages show the first ten plus a total of 14. The
        // trailing comma lets the caller continue the sentence.
        return "第 " + string.Join("、", pages.Take(max).Select(p => p.PageNumber)) + " 页" + (pages.Count > max ? "等 " + pages.Count + " 页" : "") + "，";
    }
}
