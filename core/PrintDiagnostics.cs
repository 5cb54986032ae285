/*
 * Plain data holders for one print job's diagnostics: PrintDiagnostics bundles a PDF ink-overflow
 * scan, a page count and a source-document layout finding. OverflowScan keeps only problem pages
 * in Pages, and its counts and flag are derived from that list rather than stored.
 */
using System.Collections.Generic;

namespace BatchPrintCN;

/// <summary>一个作业的体检结果；Diag 为 null 表示没体检过，状态列不出文案。</summary>
public class PrintDiagnostics
{
    public OverflowScan Overflow;
    public int Pages;
    public SourceLayoutFinding SourceLayout;
}

/// <summary>PDF 层墨迹体检（B 口径）：逐页找进入 5mm 不可打印带的墨迹。</summary>
public class OverflowScan
{
    public bool Scanned;
    public string Error;
    /// <summary>首页纸张，如 "A4 竖版 210.0×297.0mm"。</summary>
    public string PaperText = "";
    public int PageCount;
    /// <summary>只列有问题的页。</summary>
    public List<PageOverflow> Pages = new();
    /// <summary>
    /// Counts the listed pages, so this is the number of problem pages, not the total held in
    /// PageCount.
    /// </summary>
    public int OverflowPageCount => Pages.Count;
    /// <summary>
    /// Filters the list again on every read and is always at most OverflowPageCount.
    /// </summary>
    public int BeyondPageCount => Pages.FindAll(p => p.Kind == PageOverflowKind.BeyondPage).Count;
    /// <summary>
    /// True as soon as any page is listed, whatever its Kind.
    /// </summary>
    public bool HasOverflow => OverflowPageCount > 0;
}

/// <summary>一页的超界情况。Gap* 为墨迹到页边的距离，Into* 为进入不可打印带的深度（mm）。</summary>
public class PageOverflow
{
    /// <summary>页码，1 起。</summary>
    public int PageNumber;
    public PageOverflowKind Kind;
    public OverflowEdge WorstEdge;
    public string WorstEdgeText;
    /// <summary>最严重那条边进带的深度（mm）。</summary>
    public double MaxMm;
    public double GapLeftMm, GapTopMm, GapRightMm, GapBottomMm;
    public double IntoLeftMm, IntoTopMm, IntoRightMm, IntoBottomMm;
}

/// <summary>源文档版面体检（A 口径）：docx 表格栅格宽度对比所在节的版心宽度。</summary>
public class SourceLayoutFinding
{
    public bool Checked;
    public bool Found;
    public bool MultipleSections;
    public string Error;
    /// <summary>问题表格所在节的纸张，如 "A4 竖版 210.0×297.0mm"。</summary>
    public string PageText = "";
    /// <summary>最超宽的那张表，1 起（"第 N 张"）。</summary>
    public int OffendingTable;
    public int TableCount;
    public double OverMm;
    public double TextWidthMm;
    public double WidestTableMm;
}
