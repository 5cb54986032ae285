using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace BatchPrintCN;

/// <summary>
/// 源文档版面体检（A 口径）：docx 里每张表格的栅格宽度（w:gridCol 之和）对比其所在节的版心
/// （w:pgSz 宽减左右 w:pgMar）。只读 zip，不启动 Office；不抛，失败写进 Error。
/// </summary>
public static class SourceLayoutProbe
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    const double MmPerTwip = 25.4 / 1440.0;
    /// <summary>超出不到 1mm 不报（单元格边距等零头）。</summary>
    const double ToleranceMm = 1.0;

    public static SourceLayoutFinding Probe(string path, DocKind kind)
    {
        var f = new SourceLayoutFinding();
        if (kind != DocKind.Word || !string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            f.Error = "暂不体检（仅支持 .docx）";
            return f;
        }
        try
        {
            XElement body;
            using (var zip = ZipFile.OpenRead(path))
            using (var s = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("缺少 word/document.xml")).Open())
                body = XDocument.Load(s).Root?.Element(W + "body") ?? throw new InvalidDataException("缺少 w:body");

            // 节由段落里的 w:sectPr 结束，最后一节用 body 级 w:sectPr；表格归它之后遇到的第一个节。
            var tables = new List<(double widthTwip, XElement sect)>();
            var pending = new List<double>();
            int sections = 0;
            foreach (XElement e in body.Elements())
            {
                if (e.Name == W + "tbl")
                    pending.Add(e.Element(W + "tblGrid")?.Elements(W + "gridCol").Sum(c => Twip(c, "w")) ?? 0);
                XElement sect = e.Name == W + "sectPr" ? e : e.Element(W + "pPr")?.Element(W + "sectPr");
                if (sect == null) continue;
                sections++;
                tables.AddRange(pending.Select(t => (t, sect)));
                pending.Clear();
            }
            tables.AddRange(pending.Select(t => (t, (XElement)null)));
            f.MultipleSections = sections > 1;
            f.TableCount = tables.Count;
            f.Checked = true;

            double bestOver = double.NegativeInfinity;
            for (int i = 0; i < tables.Count; i++)
            {
                XElement sect = tables[i].sect;
                if (sect == null) continue;
                double pageW = Twip(sect.Element(W + "pgSz"), "w"), pageH = Twip(sect.Element(W + "pgSz"), "h");
                XElement mar = sect.Element(W + "pgMar");
                double textW = (pageW - Twip(mar, "left") - Twip(mar, "right") - Twip(mar, "gutter")) * MmPerTwip;
                double tableW = tables[i].widthTwip * MmPerTwip;
                if (pageW <= 0 || tableW - textW <= bestOver) continue;
                bestOver = tableW - textW;
                f.OffendingTable = i + 1;
                f.WidestTableMm = tableW;
                f.TextWidthMm = textW;
                f.OverMm = bestOver;
                f.PageText = PageOverflowScanner.PaperText(pageW * MmPerTwip, pageH * MmPerTwip);
            }
            f.Found = f.OverMm > ToleranceMm;
        }
        catch (Exception ex)
        {
            f.Checked = false;
            f.Error = ex.Message;
        }
        return f;
    }

    static double Twip(XElement e, string attr)
    {
        return double.TryParse((string)e?.Attribute(W + attr), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
