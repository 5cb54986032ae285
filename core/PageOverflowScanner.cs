/*
 * Renders each PDF page to pixels, finds the bounding box of pixels that are not light, and
 * measures how far that box reaches into a 5 mm band at each edge. Scan keeps a result only for
 * pages that reach into the band, records the paper description of the first page and marks the
 * scan complete. Any exception discards the collected pages and stores the message instead.
 * PaperText is shared with JobLog to describe page sizes.
 */
using System;
using System.Drawing;

namespace BatchPrintCN;

/// <summary>
/// PDF 墨迹体检：逐页渲染，找墨迹的外接框，离页边不足 5mm（不可打印带）即记一页。
/// 只读：只读文件字节，不写盘；任何失败都写进 Error，不抛。
/// pdfium 把内容裁在页面框内，画到框外的内容在这里也只显示为贴边（NearEdge）。
/// </summary>
public static class PageOverflowScanner
{
    /// <summary>不可打印带宽度（mm）。</summary>
    public const double BandMm = 5.0;
    /// <summary>
    /// Scan resolution; at 144 DPI one pixel is about 0.18 mm.
    /// </summary>
    const float Dpi = 144f;
    const double MmPerPt = 25.4 / 72.0;

    public static OverflowScan Scan(string pdfPath)
    {
        var scan = new OverflowScan();
        try
        {
            using var pdf = PdfiumFile.Open(pdfPath);
            scan.PageCount = pdf.PageCount;
            for (int i = 0; i < pdf.PageCount; i++)
            {
                SizeF pt = pdf.GetPageSizePt(i);
                if (i == 0) scan.PaperText = PaperText(pt.Width * MmPerPt, pt.Height * MmPerPt);
                byte[] px = pdf.RenderPixels(i, Dpi, out int w, out int h);
                // Millimetres per pixel are passed for each axis separately: the page's size in
                // millimetres divided by the rendered pixel count.
                PageOverflow p = ScanPage(px, w, h, pt.Width * MmPerPt / w, pt.Height * MmPerPt / h);
                if (p == null) continue;
                p.PageNumber = i + 1;
                scan.Pages.Add(p);
            }
            scan.Scanned = true;
        }
        catch (Exception ex)
        {
            scan.Pages.Clear();
            scan.Error = ex.Message;
        }
        return scan;
    }

    /// <summary>墨迹（任一通道低于 200）外接框离任一边不足 BandMm 时返回该页结果，否则 null。</summary>
    static PageOverflow ScanPage(byte[] px, int w, int h, double mmX, double mmY)
    {
        // Starts with an inverted box so the first ink pixel sets all four sides; if right stays
        // −1, the page has no ink.
        int left = w, right = -1, top = h, bottom = -1;
        for (int y = 0; y < h; y++)
        {
            // Rows are indexed as w × 4 bytes, four bytes per pixel.
            int row = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                int o = row + x * 4;
                if (px[o] >= 200 && px[o + 1] >= 200 && px[o + 2] >= 200) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        if (right < 0) return null;   // 空白页
        var p = new PageOverflow
        {
            GapLeftMm = left * mmX,
            GapTopMm = top * mmY,
            GapRightMm = (w - 1 - right) * mmX,
            GapBottomMm = (h - 1 - bottom) * mmY,
        };
        // Depth into the band, zero when the gap is 5 mm or more; e.g. a 3.2 mm left gap gives 1.8
        // mm.
        p.IntoLeftMm = Math.Max(0, BandMm - p.GapLeftMm);
        p.IntoTopMm = Math.Max(0, BandMm - p.GapTopMm);
        p.IntoRightMm = Math.Max(0, BandMm - p.GapRightMm);
        p.IntoBottomMm = Math.Max(0, BandMm - p.GapBottomMm);
        (OverflowEdge edge, double mm, string text)[] edges =
        {
            (OverflowEdge.Left, p.IntoLeftMm, "左缘"), (OverflowEdge.Top, p.IntoTopMm, "上缘"),
            (OverflowEdge.Right, p.IntoRightMm, "右缘"), (OverflowEdge.Bottom, p.IntoBottomMm, "下缘"),
        };
        var worst = edges[0];
        // Strict greater-than keeps the first of equal edges, in left, top, right, bottom order.
        foreach (var e in edges) if (e.mm > worst.mm) worst = e;
        if (worst.mm <= 0) return null;
        p.Kind = PageOverflowKind.NearEdge;
        p.WorstEdge = worst.edge;
        p.WorstEdgeText = worst.text;
        p.MaxMm = worst.mm;
        return p;
    }

    static readonly (string name, double w, double h)[] Papers =
    {
        ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210), ("B4", 257, 364), ("B5", 182, 257),
        ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6),
    };

    /// <summary>"A4 竖版 210.0×297.0mm"；认不出的标准纸记"自定义"。</summary>
    public static string PaperText(double wMm, double hMm)
    {
        // Compared without regard to orientation, short side against short side, within 2 mm; e.g.
        // 595 × 842 pt is about 209.9 × 297.0 mm and matches A4.
        double s = Math.Min(wMm, hMm), l = Math.Max(wMm, hMm);
        string name = "自定义";
        foreach (var p in Papers)
            if (Math.Abs(p.w - s) <= 2 && Math.Abs(p.h - l) <= 2) { name = p.name; break; }
        // Landscape only when width exceeds height, so a square page reads as portrait.
        return name + (wMm > hMm ? " 横版 " : " 竖版 ") + wMm.ToString("0.0") + "×" + hMm.ToString("0.0") + "mm";
    }
}
