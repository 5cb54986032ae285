/*
 * Writes minimal PDF and .docx files by hand into one temp folder shared by the class, each under
 * its own name. It then checks four things: the PDF reader and password detection, a list row's
 * page-count text, the scan for ink near or past the page edge, and the probe that compares a Word
 * table's width with its own section's text width.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace BatchPrintCN.Tests;

public class PdfDiagnosticsTests
{
    static readonly string Dir = Directory.CreateTempSubdirectory("BatchPrintCNPdf-").FullName;

    /// <summary>A4 竖版、每页一块从 x0 到 x1 mm 的黑色墨迹（上下都远离页边）的极简 PDF。</summary>
    static string InkPdf(string name, int pages, double x0Mm, double x1Mm)
    {
        string path = Path.Combine(Dir, name);
        // Millimetres to points at 72 points per 25.4 mm, so 20 mm is about 56.69 pt.
        double pt(double mm) => mm * 72 / 25.4;
        // Fills one black rectangle from x0 to x1, running 200 pt to 600 pt up the 841.89 pt page,
        // far from the top and bottom edges. Invariant culture keeps "." as the decimal mark.
        string content = string.Format(CultureInfo.InvariantCulture, "0 g {0:0.###} 200 {1:0.###} 400 re f", pt(x0Mm), pt(x1Mm - x0Mm));
        // Object 1 is the catalog and object 2 the page tree. Page i is object 3+2i and its
        // contents are object 4+2i, so two pages list kids 3 and 5 with contents 4 and 6.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + 2 * i) + " 0 R")) + "] /Count " + pages + " >>" };
        for (int i = 0; i < pages; i++)
        {
            objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Contents " + (4 + 2 * i) + " 0 R >>");
            objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
        }
        var sb = new StringBuilder("%PDF-1.4\n");
        var offs = new List<int>();
        // Each offset is recorded before its object is appended. sb.Length equals the byte offset
        // because the whole file is written as ASCII.
        for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
        int xref = sb.Length;
        // The cross-reference table starts with free entry 0, then one fixed-width line per
        // object: a 10-digit offset, generation 00000 and "n".
        sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int o in offs) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
        return path;
    }

    /// <summary>每节 (页宽, 左边距, 右边距, 表格栅格列) 一段；前几节以段落内 sectPr 收尾，末节用 body 级 sectPr。</summary>
    static string Docx(string name, params (int pgW, int marL, int marR, int[] cols)[] sections)
    {
        string path = Path.Combine(Dir, name);
        var body = new StringBuilder();
        for (int i = 0; i < sections.Length; i++)
        {
            var s = sections[i];
            if (s.cols != null)
                body.Append("<w:tbl><w:tblGrid>").Append(string.Concat(s.cols.Select(c => "<w:gridCol w:w=\"" + c + "\"/>")))
                    .Append("</w:tblGrid><w:tr><w:tc><w:p/></w:tc></w:tr></w:tbl>");
            // Sizes are in twentieths of a point: 11906 by 16838 is A4, 720 is 12.7 mm and 1440 is
            // 25.4 mm. So the wide case has 10466 of text width (184.6 mm) against a 10750 table
            // (189.6 mm).
            string sect = "<w:sectPr><w:pgSz w:w=\"" + s.pgW + "\" w:h=\"16838\"/><w:pgMar w:left=\"" + s.marL + "\" w:right=\"" + s.marR + "\" w:top=\"1440\" w:bottom=\"1440\"/></w:sectPr>";
            // Every section but the last ends in a paragraph's pPr; the last sectPr sits directly
            // in the body.
            body.Append(i < sections.Length - 1 ? "<w:p><w:pPr>" + sect + "</w:pPr></w:p>" : sect);
        }
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
        return path;
    }

    [Fact]
    public void PdfiumCountsPagesAndRefusesLockedPdf()
    {
        using (var pdf = PdfiumFile.Open(InkPdf("three.pdf", 3, 20, 80)))
            Assert.Equal(3, pdf.PageCount);
        // Opening locked.pdf from the Data folder must throw, and the exception must carry the
        // file's path.
        string locked = Path.Combine(AppContext.BaseDirectory, "Data", "locked.pdf");
        var ex = Assert.Throws<PdfPasswordRequiredException>(() => PdfiumFile.Open(locked));
        Assert.Equal(locked, ex.FilePath);
        // 行的页数列：RowVm 的构造要 WPF 资源，这里直接走它的页数探测（私有静态）。
        var probe = typeof(RowVm).GetMethod("ProbePages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        string PagesText(string f) => (string)probe.Invoke(null, new object[] { new PrintJob { FilePath = f, Kind = DocKind.Pdf }, 0 });
        Assert.Equal("需密码", PagesText(locked));
        Assert.Equal("3 页", PagesText(Path.Combine(Dir, "three.pdf")));
    }

    [Fact]
    public void ScanFindsInkInTheEdgeBand()
    {
        OverflowScan ok = PageOverflowScanner.Scan(InkPdf("ok.pdf", 1, 20, 80));
        Assert.True(ok.Scanned && !ok.HasOverflow);
        Assert.Equal("A4 竖版 210.0×297.0mm", ok.PaperText);

        // Ink ending at 209.5 mm on a 210 mm page is 0.5 mm short of the right edge. The test
        // expects it to reach about 4.5 mm into the right edge band.
        OverflowScan near = PageOverflowScanner.Scan(InkPdf("near.pdf", 1, 10, 209.5));
        PageOverflow p = Assert.Single(near.Pages);
        Assert.Equal((PageOverflowKind.NearEdge, OverflowEdge.Right, "右缘"), (p.Kind, p.WorstEdge, p.WorstEdgeText));
        Assert.InRange(p.IntoRightMm, 4.2, 4.8);
        Assert.InRange(p.GapRightMm, 0.2, 0.8);

        // Ink to 225 mm runs past the 210 mm width on both pages, yet BeyondPageCount is expected
        // to be 0.
        OverflowScan two = PageOverflowScanner.Scan(InkPdf("two.pdf", 2, 10, 225));
        Assert.Equal((2, 2, 0), (two.OverflowPageCount, two.PageCount, two.BeyondPageCount));

        OverflowScan missing = PageOverflowScanner.Scan(Path.Combine(Dir, "none.pdf"));
        Assert.False(missing.Scanned || missing.HasOverflow);
        Assert.False(string.IsNullOrEmpty(missing.Error));
    }

    [Fact]
    public void ProbeMeasuresWidestTableAgainstItsOwnSection()
    {
        var wide = SourceLayoutProbe.Probe(Docx("wide.docx", (11906, 720, 720, new[] { 3000, 3000, 2375, 2375 })), DocKind.Word);
        Assert.True(wide.Checked && wide.Found && !wide.MultipleSections);
        Assert.Equal((1, 1, 189.6, 184.6), (wide.TableCount, wide.OffendingTable, Math.Round(wide.WidestTableMm, 1), Math.Round(wide.TextWidthMm, 1)));
        Assert.StartsWith("A4", wide.PageText);
        string warn = JobLog.SourceLayoutWarning(wide);
        Assert.Contains("189.6", warn);
        Assert.Contains("184.6", warn);

        // 2×2600 + 2×2633 = 10466, exactly the text width, so nothing is flagged.
        var fits = SourceLayoutProbe.Probe(Docx("fits.docx", (11906, 720, 720, new[] { 2600, 2600, 2633, 2633 })), DocKind.Word);
        Assert.True(fits.Checked && !fits.Found);

        // The 10750 table sits in section 1, whose text width is 10466, so it is 284 twips (about
        // 5.0 mm) over. Measured against section 2's width of 8306, it would be about 43 mm over.
        var multi = SourceLayoutProbe.Probe(Docx("multi.docx", (11906, 720, 720, new[] { 10750 }), (11906, 1800, 1800, null)), DocKind.Word);
        Assert.True(multi.Found && multi.MultipleSections);
        Assert.InRange(multi.OverMm, 4.5, 6.0);

        // PDF sources are not probed, and the error text must say so.
        var pdf = SourceLayoutProbe.Probe(Path.Combine(Dir, "x.pdf"), DocKind.Pdf);
        Assert.False(pdf.Checked);
        Assert.Contains("暂不体检", pdf.Error);
    }
}
