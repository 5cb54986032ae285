/*
 * Runs the self-test probes for several feature groups and provides the sample-file builders and
 * visual-tree helpers they share. Each string-returning probe first applies the light theme and
 * Chinese language. It appends findings to a StringBuilder and failure labels to a list through
 * Check, writes that report beside the executable as UTF-8 with a BOM, and returns either a pass
 * sentence or "失败：" followed by the joined failures. The int-returning render probes OR together
 * failure bits from RenderWindow and then pass them through RenderVerdict. Temp directories are
 * GUID-named and deleted afterwards where a probe creates one, and theme, language and
 * ShutdownMode are put back so the next probe starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// 各段总入口与出图、门禁计时状态，以及各段共用的样张构造与取证小工具。
/// 铁律同前：样张落 %TEMP% 下 GUID 目录，定位文本与截图落程序同目录；全程离线、不真打印、不启动 Office。
/// </summary>
public static partial class WpfTests
{
    // ===== 门禁计时状态：BeginGate 复位；看门狗定时器线程只读 =====
    private static readonly Stopwatch _gateWatch = new();
    private static readonly List<string> _phaseMs = new();
    /// <summary>
    /// Marked volatile so that a write on the probe thread becomes visible to the timer thread,
    /// which reads it without a lock.
    /// </summary>
    private static volatile string? _gateMode;
    // 列头像素诊断（HeaderDiffBeforeAfter 写、HeaderDiagLog 读）
    private static string _headerDiag = "（列头诊断未运行）";

    /// <summary>打印中禁用清单：点名四项（添加文件/清空队列/打印机/打印设置）＋同类入口；BtnStop 反向。表格不在内（要能滚）。</summary>
    private static readonly string[] BusyToggledControlNames =
        { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "PrinterBox", "BtnPrintSetup", "BtnStart", "BtnStop" };

    // =================== 与 RowVm 同口径的文案（Replace 填占位，不走 string.Format） ===================

    private static string Tip(string key, params string[] args)
    {
        // Res resolves the key in the current language, so the same key gives Chinese or English
        // text depending on the last ApplyLanguage call.
        var s = Res(key);
        // Placeholders are filled by plain text replacement, so a stray brace in a translation
        // cannot throw a FormatException, and a missing argument leaves "{n}" visible in the text.
        // For example, Tip("s.RangeCountFmt", "3", "12") turns "{0}" into 3 and "{1}" into 12.
        for (int i = 0; i < args.Length; i++) s = s.Replace("{" + i + "}", args[i]);
        return s;
    }

    /// <summary>页数列「X/N 页」；三位数总页数退短文（＝RowVm.PagesTextFor）。</summary>
    private static string CountText(int valid, int total) =>
        Tip(total >= RowVm.WideTotalDigits ? "s.RangeCountShortFmt" : "s.RangeCountFmt", valid.ToString(), total.ToString());

    /// <summary>气泡里的页码清单，最多 8 个（＝RowVm 的 BubbleListMax）；total=0 即页数未知。</summary>
    private static string ListOf(string rangeText, int total) =>
        RangeVerdict.PageList(RangeVerdict.Build(rangeText, total).Pages, Res("s.ListSep"), 8);

    // =================== 行样本 ===================

    /// <summary>页码范围样张的总页数。</summary>
    private const int RangeTotal = 12;

    /// <summary>RangeTotal（12）页的 PDF 行；未填范围时页数列应为「12 页」。</summary>
    private static RowVm NewRangeRow(MainWindow w, string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // The 12-page file is written before the row is added, so the row added next refers to a
        // real file with RangeTotal pages.
        BuildSamplePdf(path, RangeTotal);
        return w.AddRowForTest(new PrintJob { FilePath = path, Kind = DocKind.Pdf });
    }

    /// <summary>待转换的 Word 行：页数未知（「—」），只建文件、不启动 Office。</summary>
    private static RowVm NewOfficeRow(MainWindow w, string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // Uses an A4 width of 11906 twips and 1440-twip margins on each side, which leaves 9026
        // twips of text width. The two 3000-twip columns total 6000, so the table fits. No
        // conversion runs here, so the row's page count stays unknown.
        BuildDocx(path, 11906, 1440, 1440, new[] { 3000, 3000 });
        return w.AddRowForTest(new PrintJob { FilePath = path, Kind = DocKind.Word });
    }

    // =================== 可视树取证 ===================

    /// <summary>行在「页数」列的文字块（优先取文字＝PagesText 的那个）；行未实体化时为 null。</summary>
    private static TextBlock PagesTextOf(FrameworkElement root, DataGrid grid, RowVm row)
    {
        // A null root or grid short-circuits to null. Otherwise the cell is located by the
        // localized header text of the pages column, so it must run under the same language as the
        // grid.
        var cell = root == null || grid == null ? null : CellOf(root, row, grid, Res("s.ColPages"));
        if (cell == null) return null;
        // A cell template can hold several text blocks, so all of them are collected in
        // visual-tree order.
        var tbs = FindByType(cell, typeof(TextBlock)).Cast<TextBlock>().ToList();
        // Prefers the block whose text equals the row's PagesText and otherwise takes the first
        // one. An empty cell gives null.
        return tbs.FirstOrDefault(t => t.Text == row.PagesText) ?? tbs.FirstOrDefault();
    }

    /// <summary>按文字块自身字体量文案需宽（MeasureTextWidth 的 TextBlock 版）；取不到文字块时为 +∞（判据必败，不空过）。</summary>
    private static double TextNeedWidth(TextBlock tb, string text)
    {
        // Returning +∞ makes any "needed width ≤ actual width" comparison fail, so a missing
        // element cannot pass silently.
        if (tb == null || text == null) return double.PositiveInfinity;
        // Measures with the text block's own font family, style, weight, stretch and size, and a
        // fixed pixelsPerDip of 1.25 rather than the value of the visual.
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black, 1.25);
        // Trailing whitespace is included, so spaces at the end of the text count towards the
        // needed width.
        return ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>列头等于 header 的列实宽；没有该列为 0（只进日志）。</summary>
    private static double ColW(DataGrid grid, string header) =>
        grid?.Columns.FirstOrDefault(c => Equals(c.Header, header))?.ActualWidth ?? 0;

    /// <summary>列名（历史页列头是 StackPanel：取首个文字块，再退字符串表头，再退类型名）。</summary>
    private static string ColumnHeaderOrTypeName(DataGridColumn c) =>
        (c.Header as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text is { Length: > 0 } t ? t
        : c.Header as string ?? c.GetType().Name;

    // 触发器结构判据：DataContext 绑定 / 自身绑定 / XAML 里 Value="True" 仍是字符串
    private static bool BindingIs(BindingBase b, string path) =>
        b is Binding x && x.RelativeSource == null && x.Path?.Path == path;

    /// <summary>
    /// Matches only a binding with RelativeSource Self on the given path. BindingIs covers the
    /// DataContext form, which has no RelativeSource.
    /// </summary>
    private static bool BindingIsSelf(BindingBase b, string path) =>
        b is Binding x && x.RelativeSource?.Mode == RelativeSourceMode.Self && x.Path?.Path == path;

    /// <summary>
    /// A trigger value from XAML may still be the string "True". bool.TryParse ignores case, so
    /// "True" and "true" both give true. A null string, "yes" or a boxed int all give false.
    /// </summary>
    private static bool IsTrue(object v) => v is bool b ? b : bool.TryParse(v as string, out var s) && s;

    // =================== 合成样张 ===================

    /// <summary>
    /// A4 竖版（595.28×841.89pt＝210.0×297.0mm）pages 页，每页同一块实心墨迹横向从距左页边 leftMm 画到 rightMm，
    /// 纵向居中（120～160mm），上下远离 5mm 不可打印带。
    /// </summary>
    static void BuildInkPdf(string path, int pages, double leftMm, double rightMm)
    {
        // Converts millimetres to PDF points: 72 pt per inch ÷ 25.4 mm per inch ≈ 2.8346. For
        // example, 10 mm becomes 28.346 pt.
        const double k = 72 / 25.4;
        // Builds one content stream: set the fill to black, draw a rectangle (x, y, width, height)
        // and fill it. y = 120 mm ≈ 340.16 pt from the bottom and the height is 40 mm, giving the
        // 120–160 mm band. InvariantCulture keeps the decimal point a dot under any current
        // culture. With left 10 and right 209.5, the width is 199.5 mm ≈ 565.5 pt, so the ink ends
        // 0.5 mm inside the 210 mm page edge.
        var ink = string.Format(CultureInfo.InvariantCulture, "0 0 0 rg {0:0.###} {1:0.###} {2:0.###} {3:0.###} re f\n",
            leftMm * k, 120 * k, (rightMm - leftMm) * k, 40 * k);
        // Object numbers are the list index plus 1: catalog = 1, page tree = 2, and for page i the
        // page object is 3 + 2i and its content is 4 + 2i. For 2 pages, Kids is [3 0 R 5 0 R] with
        // contents at 4 and 6.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + i * 2) + " 0 R")) + "] /Count " + pages + " >>",
        };
        // Page and content objects are added in pairs so the numbering matches the Kids list built
        // above.
        for (int i = 0; i < pages; i++)
        {
            // The MediaBox is A4 in points, the same 595.28 × 841.89 used by the size checks
            // elsewhere.
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Contents " + (4 + i * 2) + " 0 R >>");
            // /Length uses the character count, which equals the byte count only because the
            // stream is pure ASCII.
            objects.Add("<< /Length " + ink.Length + " >>\nstream\n" + ink + "endstream");
        }
        // 与 BuildSamplePdf 同一种写法：全 ASCII，xref 按字节偏移
        var sb = new StringBuilder("%PDF-1.4\n");
        // Records where each object starts, because the xref table must give byte offsets.
        var offs = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // sb.Length is the byte offset because everything written is ASCII and the file is
            // saved as ASCII.
            offs.Add(sb.Length);
            sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        // Captures the position where the xref section starts, which startxref must point to.
        int xref = sb.Length;
        // The subsection starts at object 0 and has count + 1 entries. Entry 0 is the free-list
        // head with generation 65535. Every entry is exactly 20 bytes, including the space before
        // the newline.
        sb.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        // Ten-digit zero-padded offsets with generation 00000 and the in-use flag n, in the same
        // order as the objects, so entry k belongs to object k.
        foreach (var o in offs) sb.Append(o.ToString("0000000000") + " 00000 n \n");
        // /Size counts entry 0 too, /Root names the catalog object 1, and startxref holds the
        // offset captured above.
        sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        // ASCII encoding keeps the bytes identical to the characters counted for the offsets and
        // /Length.
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
    }

    /// <summary>单节 docx：一张按 gridColsTwip 排栅格的表格，正文节 A4（11906×16838 twip）＋左右页边距。</summary>
    static void BuildDocx(string path, int pageWTwip, int marLTwip, int marRTwip, int[] gridColsTwip) =>
        WriteDocx(path, DocxTable(gridColsTwip) + DocxSect(pageWTwip, marLTwip, marRTwip));

    /// <summary>多节 docx：每个表格节＝表格＋段落级分节符（页宽/左/右/表宽）；尾节无表格，最后一节是正文 sectPr。</summary>
    static void BuildDocxSections(string path, Tuple<int, int, int, int>[] tableSections, Tuple<int, int, int>[] tailSections)
    {
        // Tuple fields are page width, left margin, right margin and, for table sections, the
        // table width in Item4, all in twips.
        var body = new StringBuilder();
        foreach (var t in tableSections)
            body.Append(DocxTable(new[] { t.Item4 })).Append("<w:p><w:pPr>" + DocxSect(t.Item1, t.Item2, t.Item3) + "</w:pPr></w:p>");
        // Every tail section except the last is an empty paragraph carrying its sectPr.
        for (int i = 0; i < tailSections.Length; i++)
        {
            var s = DocxSect(tailSections[i].Item1, tailSections[i].Item2, tailSections[i].Item3);
            // The last section's sectPr goes directly in the body after a text paragraph, which
            // makes it the document's final section properties rather than a paragraph-level
            // break.
            body.Append(i < tailSections.Length - 1 ? "<w:p><w:pPr>" + s + "</w:pPr></w:p>" : "<w:p><w:r><w:t>尾节</w:t></w:r></w:p>" + s);
        }
        // The body is passed to WriteDocx without extra wrapping; the document element and
        // namespace are added there.
        WriteDocx(path, body.ToString());
    }

    /// <summary>
    /// The table width is the sum of the columns in dxa (twips). There is one row with one cell per
    /// column, each holding one character of text. The trailing empty paragraph keeps the table
    /// from being directly followed by a section-properties element. For example, {3000, 3000}
    /// gives tblW 6000.
    /// </summary>
    static string DocxTable(int[] cols) =>
        "<w:tbl><w:tblPr><w:tblW w:w=\"" + cols.Sum() + "\" w:type=\"dxa\"/></w:tblPr><w:tblGrid>"
        + string.Concat(cols.Select(c => "<w:gridCol w:w=\"" + c + "\"/>")) + "</w:tblGrid><w:tr>"
        + string.Concat(cols.Select(c => "<w:tc><w:tcPr><w:tcW w:w=\"" + c + "\" w:type=\"dxa\"/></w:tcPr><w:p><w:r><w:t>格</w:t></w:r></w:p></w:tc>"))
        + "</w:tr></w:tbl><w:p/>";

    /// <summary>
    /// Only the page width and left/right margins vary. Height is fixed at 16838 twips (A4), top
    /// and bottom margins at 1440, and header/footer distance at 720.
    /// </summary>
    static string DocxSect(int pgW, int marL, int marR) =>
        "<w:sectPr><w:pgSz w:w=\"" + pgW + "\" w:h=\"16838\"/><w:pgMar w:top=\"1440\" w:right=\"" + marR
        + "\" w:bottom=\"1440\" w:left=\"" + marL + "\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/></w:sectPr>";

    static void WriteDocx(string path, string body)
    {
        // ZipFile.Open in Create mode refuses an existing file, so a leftover sample from an
        // earlier run is deleted first.
        if (File.Exists(path)) File.Delete(path);
        // Only three parts are written, the minimum for a package that a reader can open as a main
        // document: content types, package relationships and the document part.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Writes one entry with an XML declaration and UTF-8 without a BOM.
        void Put(string name, string xml)
        {
            // The writer is disposed before the next entry is created, because a create-mode
            // archive allows only one open entry stream at a time.
            using var wr = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            wr.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        // Gives defaults for .rels and .xml and overrides the document part with the main document
        // content type so it is recognised as the document body.
        Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        // The package-level relationship points to word/document.xml as the office document, which
        // is how readers find the main part.
        Put("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // WordMainNamespace binds the w: prefix used by every element the table and section
        // builders emit.
        Put("word/document.xml", "<w:document xmlns:w=\"" + WordMainNamespace + "\"><w:body>" + body + "</w:body></w:document>");
    }

    // =================== 版本拆分 + 检查更新 ===================

    internal static string LimitsLicenseAndUpdateCheckUi()
    {
        var sb = new StringBuilder();
        var bad = new List<string>();
        try
        {
            // Resets to light theme and Chinese, so every resource text compared below is the
            // Chinese one.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== V4.7-1 监视文件夹整体移除 ========");
            // Each sub-probe writes its own numbers into sb and returns failure labels, which are
            // appended under the heading written just before it.
            bad.AddRange(MonitorFeatureRemoved(sb));
            sb.AppendLine("======== V4.7-2 模板数上限 5 ========");
            bad.AddRange(TemplateCountLimit(sb));
            sb.AppendLine("======== V4.7-3 历史默认 200 条、无「无限制」 ========");
            bad.AddRange(HistoryLimitOptions(sb));
            sb.AppendLine("======== V4.7 许可证随包 ========");
            bad.AddRange(LicenseFilesShipped(sb));
            sb.AppendLine("======== V4.7 修整1 设置页按钮贴行右缘 ========");
            bad.AddRange(SettingsButtonAtRowEdge(sb));

            sb.AppendLine("======== V4.7 措辞中性化 / 关于页检查更新 / V4.8 地址常量 / 48 号失败文案分三类 ========");
            // 措辞中性化：两份语言字典里不再有「专业版」之类的商业引导
            var pro = new[] { "Localization/zh-CN.xaml", "Localization/en-US.xaml" }
                .SelectMany(p => new ResourceDictionary { Source = new Uri(p, UriKind.Relative) }.Values.OfType<string>())
                .Where(v => v.Contains("专业版")).ToList();
            // Only the first three offending strings are quoted, which keeps the report line
            // short.
            sb.AppendLine("— 措辞：含「专业版」的资源串 " + pro.Count + " 条" + (pro.Count == 0 ? "" : "：" + string.Join(" | ", pro.Take(3))));
            Check(bad, "V4.7 措辞中性化：中英字典 0 条「专业版」引导", pro.Count == 0);

            // 关于页「检查更新」说明＝当前语言的说明＋当前版本（中英各建一次页）
            var zhDesc = new AboutPage().UpdateDescForTest;
            var zhNow = Res("s.AboutVersionNow");
            App.ApplyLanguage(AppLanguage.EnUS);
            var enDesc = new AboutPage().UpdateDescForTest;
            var enNow = Res("s.AboutVersionNow");
            // Switches back to Chinese right away so the rest of the probe runs against Chinese
            // resources.
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine($"— 关于页说明：中=\"{zhDesc}\" 英=\"{enDesc}\"（版本 {AppVersion.Full}）");
            // Both descriptions must exist, differ from each other, contain their own language's
            // version-now text and the full version, and must not begin with "s.", which is how an
            // unresolved key shows.
            Check(bad, "V4.7 关于页检查更新说明随语言拼出「当前版本 x.y.z」（中英各自成句、无未解析键）",
                zhDesc != null && enDesc != null && zhDesc != enDesc && zhDesc.Contains(zhNow) && enDesc.Contains(enNow)
                && zhDesc.Contains(AppVersion.Full) && enDesc.Contains(AppVersion.Full) && !zhDesc.StartsWith("s.") && !enDesc.StartsWith("s."));

            // 后端地址是编译期常量，settings.json 写什么都改不动
            var snap = SnapshotCfg();
            string url0 = UpdateChecker.ManifestUrl(), url1;
            try
            {
                // Writes settings naming different API and update hosts. If the manifest URL read
                // next has changed, the address is being taken from settings.
                WriteCfg("{\"Theme\":\"light\",\"ApiBase\":\"https://evil.example\",\"UpdateUrl\":\"https://evil.example/m.json\"}");
                url1 = UpdateChecker.ManifestUrl();
            }
            finally { RestoreCfg(snap); }
            // IsLiteral is true only for a const field. If ApiBase were a property or non-const
            // field, GetField would return null or a non-literal field and this would be false.
            bool literal = typeof(UpdateChecker).GetField(nameof(UpdateChecker.ApiBase))?.IsLiteral == true;
            sb.AppendLine($"— V4.8 清单地址：常量={literal} 写坏 settings.json 前后={url0} → {url1}");
            // The expected URL is ApiBase with any trailing slash removed, followed by
            // ManifestPath, and it must be the same before and after the settings were changed.
            Check(bad, "V4.8 检查更新地址写死为生产常量，settings.json 里的同名字段不生效",
                literal && url0 == url1 && url0 == UpdateChecker.ApiBase.TrimEnd('/') + UpdateChecker.ManifestPath);

            // 清单走新域；旧域只留在下载白名单
            sb.AppendLine($"— 48 号：清单={url0}；旧域下载链接放行={UpdateChecker.IsAllowedUrl(UpdateChecker.LegacyApiBase + "/d/x.zip")}；外域放行={UpdateChecker.IsAllowedUrl("https://evil.example/x.zip")}");
            // The manifest must start with the current base and not the legacy one. A legacy-host
            // download link must be allowed and a foreign host refused.
            Check(bad, "48 号 检查更新基址＝新域、旧域只进下载白名单（外域一律拒）",
                url0.StartsWith(UpdateChecker.ApiBase) && !url0.StartsWith(UpdateChecker.LegacyApiBase)
                && UpdateChecker.IsAllowedUrl(UpdateChecker.LegacyApiBase + "/d/x.zip") && !UpdateChecker.IsAllowedUrl("https://evil.example/x.zip"));

            // 失败文案分三类（超时/网络/清单无法识别），异常原文只进日志、不上屏
            var raw = "RAW-自检-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            UpdateChecker.Result rTime, rNet, rUnrec;
            try
            {
                // Each override injects one failure shape: a cancelled task, an HTTP request
                // exception, and an HTML body that is not a manifest. The checks below expect
                // these to become Timeout, Network and Unrecognized.
                UpdateChecker.FetchOverride = _ => Task.FromException<string>(new TaskCanceledException(raw + "-timeout"));
                rTime = UpdateChecker.CheckAsync(null).GetAwaiter().GetResult();
                UpdateChecker.FetchOverride = _ => Task.FromException<string>(new System.Net.Http.HttpRequestException(raw + "-net"));
                rNet = UpdateChecker.CheckAsync(null).GetAwaiter().GetResult();
                UpdateChecker.FetchOverride = _ => Task.FromResult("<html>gateway</html>");
                rUnrec = UpdateChecker.CheckAsync(null).GetAwaiter().GetResult();
            }
            finally { UpdateChecker.FetchOverride = null; }
            // The version is read from this test assembly and passed to NoticeFor as the version
            // being compared against.
            var cur = typeof(WpfTests).Assembly.GetName().Version;
            string tTime = AboutPage.NoticeFor(rTime, cur), tNet = AboutPage.NoticeFor(rNet, cur), tUnrec = AboutPage.NoticeFor(rUnrec, cur);
            var logTail = "";
            // The log line may appear after the call returns, so the tail is re-read up to 24
            // times with 250 ms sleeps, about 6 seconds in total.
            for (int i = 0; i < 24 && !logTail.Contains(raw + "-net"); i++) { logTail = FileLogger.RecentLines(40); if (!logTail.Contains(raw + "-net")) Thread.Sleep(250); }
            sb.AppendLine($"— 48 号 三类：超时=\"{tTime}\"({rTime.Fail}) 网络=\"{tNet}\"({rNet.Fail}) 无法识别=\"{tUnrec}\"；原文进日志={logTail.Contains(raw + "-net")}");
            // Each kind must map to its own resource text, the three texts must be distinct, and
            // each must contain at least one CJK Unified Ideograph (U+4E00 to U+9FFF), so an
            // English or empty text fails.
            Check(bad, "48 号 失败文案分三类中文（超时/网络/清单无法识别）各不相同，取自资源键",
                rTime.Outcome == UpdateChecker.Outcome.Failed && rTime.Fail == UpdateChecker.FailKind.Timeout && tTime == Res("s.UpdateFailTimeout")
                && rNet.Fail == UpdateChecker.FailKind.Network && tNet == Res("s.UpdateFailNetwork")
                && rUnrec.Unrecognized && tUnrec == Res("s.UpdateUnrecognized")
                && new[] { tTime, tNet, tUnrec }.Distinct().Count() == 3 && new[] { tTime, tNet, tUnrec }.All(t => t.Any(ch => ch >= '一' && ch <= '鿿')));
            // On-screen texts must not contain the exception markers or the HTML body, while the
            // network marker must be found in the log.
            Check(bad, "48 号 异常原文只进日志、不上屏",
                !tTime.Contains(raw) && !tNet.Contains(raw) && !tUnrec.Contains("gateway") && logTail.Contains(raw + "-net"));
            // Restores the baseline that the next probe expects.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { bad.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        // The report is written to the executable's folder as UTF-8 with a BOM. A write error is
        // ignored so it cannot change the verdict.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V47拆分与检查更新定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        // Passes only when no check or exception added a label; otherwise every failure label is
        // listed.
        return bad.Count == 0
            ? "通过（监视类型/导航项/资源键 0 残留、老配置读回不崩；模板第 6 个被拦、满额覆盖放行、超额只读；历史下拉四项默认 200、unlimited 回落 200；PolyForm 随包、NOTICE 留第三方声明；设置页按钮贴行右缘；无「专业版」引导；关于页说明中英随版本；清单地址为常量、settings.json 改不动；旧域只进下载白名单；失败文案三类、原文只进日志；逐条数字见 V47拆分与检查更新定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    // =================== 关闭行为三选 / 问题反馈 / 打印机属性 ArgumentList ===================

    internal static string CloseFeedbackAndPrinterPropsUi()
    {
        var sb = new StringBuilder();
        var bad = new List<string>();
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== V4.9-1 关闭按钮行为三选 ========");
            // The close-behaviour sub-probe writes its own lines and returns its failure labels.
            bad.AddRange(CloseBehaviorChoices(sb));

            sb.AppendLine("======== V4.9-2 问题反馈入口 ========");
            var about = new AboutPage();
            // FindName searches the page's name scope, so the button is found without showing the
            // page.
            var fb = about.FindName("BtnFeedback") as Button;
            // Reports for each feedback key whether it resolves to a non-empty text in the current
            // language.
            sb.AppendLine("— 关于页反馈按钮：" + (fb == null ? "未找到" : "在位「" + fb.Content + "」") + "；反馈提示键 " + string.Join("/", new[] { "s.FbOpenFailed", "s.FbCopied", "s.FbCopyFailed" }.Select(k => Res(k).Length > 0)));
            Check(bad, "V4.9-2 关于页有「问题反馈」入口，三种结果提示键齐备",
                fb != null && new[] { "s.FbOpenFailed", "s.FbCopied", "s.FbCopyFailed" }.All(k => Res(k).Length > 0));

            sb.AppendLine("======== V4.9-3 打印机属性启动参数 ArgumentList 加固 ========");
            // 读 OnOpenPrinterProps 的 IL 里实际调用的方法：必须走 ArgumentList，不得拼 Arguments 字符串
            var m = typeof(SettingsPage).GetMethod("OnOpenPrinterProps", BindingFlags.NonPublic | BindingFlags.Instance);
            // An empty array stands in for a missing method or body, so the scan below finds
            // nothing.
            var il = m?.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
            var calls = new HashSet<string>();
            // Scans every byte for call (0x28) or callvirt (0x6F), each followed by a 4-byte
            // little-endian metadata token. The i + 4 < Length bound makes sure the token bytes
            // exist.
            for (int i = 0; i + 4 < il.Length; i++)
                if (il[i] == 0x28 || il[i] == 0x6F)
                    try { calls.Add(m.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)).Name); } catch { }
            sb.AppendLine("— OnOpenPrinterProps 调用：" + string.Join(",", calls.Where(c => c.Contains("Argument") || c == "Start")));
            // Requires a read of ArgumentList and no call to the Arguments setter anywhere in the
            // handler.
            Check(bad, "V4.9-3 打印机属性经 ProcessStartInfo.ArgumentList 逐段传参（名字带空格/引号也安全），不拼 Arguments 串",
                m != null && calls.Contains("get_ArgumentList") && !calls.Contains("set_Arguments"));
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { bad.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49改进优化版定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return bad.Count == 0
            ? "通过（关闭行为 ask/minimize/exit 解析与落盘、提示窗正文与两按钮、设置页三选即时写回；关于页反馈入口在位；打印机属性走 ArgumentList；逐条见 V49改进优化版定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    // =================== 托盘 / 单实例 / 反馈改官网 / 设置页 / 关于页 ===================

    internal static string TraySingleInstanceAndPageTrimUi()
    {
        var sb = new StringBuilder();
        var bad = new List<string>();
        // The real executable path is used because the mutex name is derived from the path and the
        // child probes start this same file.
        string probeExe = SingleInstance.CurrentExePath;
        // Tracks whether this process holds the instance mutex, so that it is released exactly
        // once, either inline or in finally.
        bool held = false;
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            sb.AppendLine("======== 修A 最小化到系统托盘 ========");
            // Builds the tray context menu without showing it.
            var menu = TrayIcon.MenuForTest();
            var heads = menu.Items.OfType<MenuItem>().Select(i => i.Header as string).ToList();
            sb.AppendLine($"— 托盘：提示=\"{TrayIcon.TipText}\" 菜单=[{string.Join(" / ", heads)}]（共 {menu.Items.Count} 项）app.ico 在位={TrayIcon.IconFileForTest} 图标句柄有效={TrayIcon.IconHandleForTest}");
            // Expects exactly three items: two MenuItems whose headers are the open and exit
            // texts, with a Separator at index 1.
            Check(bad, "修A 托盘菜单＝打开主窗口 / 分隔线 / 退出，文案走资源键",
                heads.SequenceEqual(new[] { Res("s.TrayOpen"), Res("s.TrayExit") }) && menu.Items.Count == 3 && menu.Items[1] is Separator);
            Check(bad, "修A 托盘图标取自随包 app.ico 且句柄有效，悬停提示走 s.TrayTip",
                TrayIcon.IconFileForTest && TrayIcon.IconHandleForTest && TrayIcon.TipText == Res("s.TrayTip") && TrayIcon.TipText.Length > 0);
            var tw = new MainWindow();
            // Hiding to the tray must both show the icon and hide the window. Both are read before
            // Dispose changes them.
            TrayIcon.HideToTray(tw);
            bool shown = TrayIcon.IsVisible, hidden = tw.Visibility != Visibility.Visible;
            // After Dispose, the probe expects the icon to be neither created nor visible.
            TrayIcon.Dispose();
            sb.AppendLine($"— 进托盘：图标在位={shown} 窗口隐藏={hidden}；释放后图标残留={TrayIcon.IsCreated}");
            Check(bad, "修A 进托盘＝窗口隐藏＋图标在位；释放后不留死图标", shown && hidden && !TrayIcon.IsCreated && !TrayIcon.IsVisible);

            sb.AppendLine("======== 修B 单实例守卫 ========");
            // This path is never created; it only feeds the name function so that a second,
            // different name can be compared.
            string other = Path.Combine(Path.GetTempPath(), "BatchPrintCN-" + Guid.NewGuid().ToString("N") + ".exe");
            // Upper-casing the path must give the same mutex name, so differently cased launches
            // of one executable share a single guard.
            bool caseFold = SingleInstance.MutexNameFor(probeExe) == SingleInstance.MutexNameFor(probeExe.ToUpperInvariant());
            // The mutex name must also differ from the event name derived from the same path.
            bool distinct = SingleInstance.MutexNameFor(probeExe) != SingleInstance.MutexNameFor(other)
                            && SingleInstance.MutexNameFor(probeExe) != SingleInstance.EventNameFor(probeExe);
            // If a user instance already holds the mutex, TryAcquire returns false and held stays
            // false.
            held = SingleInstance.TryAcquire(probeExe);
            // Starts a child process while this process holds the mutex; its exit code reports
            // what it saw.
            int busyProbe = RunProbeChild(probeExe);
            // Releases before the second probe so the child can see the mutex as free.
            if (held) { SingleInstance.Release(); held = false; }
            // The second probe may still report "owned by other" when a user instance is running,
            // so the check accepts either code.
            int freeProbe = RunProbeChild(probeExe);
            sb.AppendLine($"— 互斥体名={SingleInstance.MutexNameFor(probeExe)} 事件名={SingleInstance.EventNameFor(probeExe)}；路径大小写同名={caseFold} 异路径异名={distinct}；占用时子进程探测={busyProbe}（期望 {SingleInstance.ProbeCodeOwnedByOther}）释放后={freeProbe}（期望 {SingleInstance.ProbeCodeFree}，有用户实例在跑时仍为 {SingleInstance.ProbeCodeOwnedByOther}）");
            Check(bad, "修B 互斥体/事件按 EXE 路径命名（不分大小写），不同路径互不干扰", caseFold && distinct);
            Check(bad, "修B 真子进程探测：本进程占住时第二个实例得「已被占用」，释放后得「未占用」（有用户实例在跑则两次都是占用）",
                busyProbe == SingleInstance.ProbeCodeOwnedByOther
                && (freeProbe == SingleInstance.ProbeCodeFree || freeProbe == SingleInstance.ProbeCodeOwnedByOther));

            sb.AppendLine("======== 修C 反馈入口改跳官网 ========");
            var about = new AboutPage();
            string url = "https://feedback.example/selftest", logDir = FileLogger.LogDirectory;
            // Three jumps cover: the browser failed to open, the browser opened and the log path
            // was copied, and the browser opened but the copy failed.
            string n1 = about.ShowFeedbackJump(new FeedbackSite.Jump { BrowserLaunched = false, Url = url, LogPathCopied = false, LogDirectory = logDir });
            string n2 = about.ShowFeedbackJump(new FeedbackSite.Jump { BrowserLaunched = true, Url = url, LogPathCopied = true, LogDirectory = logDir });
            string n3 = about.ShowFeedbackJump(new FeedbackSite.Jump { BrowserLaunched = true, Url = url, LogPathCopied = false, LogDirectory = logDir });
            sb.AppendLine($"— 反馈结果提示：打不开=\"{n1}\" 已复制=\"{n2}\" 复制失败=\"{n3}\"；提示行可见={about.FeedbackNoteShownForTest}");
            // The first and third texts get the URL and the log directory substituted. The note
            // row shows the last result, so its text must equal n3.
            Check(bad, "修C 反馈三种结果各一句（打不开浏览器给网址、已复制日志路径、复制失败给目录），写在关于页提示行",
                n1 == Res("s.FbOpenFailed").Replace("{0}", url) && n2 == Res("s.FbCopied") && n3 == Res("s.FbCopyFailed").Replace("{0}", logDir)
                && n1 != n2 && n2 != n3 && about.FeedbackNoteShownForTest && about.FeedbackNoteForTest == n3);

            sb.AppendLine("======== 修D 设置页精简 / 修E 关于页精简 ========");
            var sp = new SettingsPage();
            // Controls that must remain on the settings page.
            var keep = new[] { "PrinterBox2", "BtnOpenPrinterProps", "LangBox", "ThemeBox", "CloseBox", "ReportEnableBox" };
            // Controls that must no longer exist on the settings page; any that FindName still
            // resolves count as leftovers.
            var gone = new[] { "PrintoutDirText", "ConvertDirText", "ReportDirText", "HistoryLimitBox" };
            var miss = keep.Where(n => sp.FindName(n) == null).ToList();
            var left = gone.Where(n => sp.FindName(n) != null).ToList();
            sb.AppendLine($"— 设置页：缺={string.Join(",", miss)} 残留={string.Join(",", left)}");
            Check(bad, "修D 设置页只留打印机/外观（语言·主题）/关闭行为/报告四块，目录行与历史档位不回来", miss.Count == 0 && left.Count == 0);
            // A fixed 900 × 700 measure, arrange and update builds the visual tree, so the text
            // search below sees real elements.
            about.Measure(new Size(900, 700));
            about.Arrange(new Rect(0, 0, 900, 700));
            about.UpdateLayout();
            // The first non-empty TextBlock in visual-tree order must be the update title, so any
            // heading block above it fails the check.
            var firstText = FindByType(about, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => !string.IsNullOrEmpty(t.Text));
            sb.AppendLine($"— 关于页首行=\"{firstText?.Text}\"");
            Check(bad, "修E 关于页开门即「检查更新」标题（无大标题块）", firstText != null && firstText.Text == Res("s.AboutUpdateTitle"));
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { bad.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally { if (held) SingleInstance.Release(); TrayIcon.Dispose(); }
        // The finally above has already released the mutex and disposed the tray before this
        // report is written.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49b第二批定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return bad.Count == 0
            ? "通过（托盘菜单/图标/提示与进出托盘；单实例按路径命名且真子进程探测占用与释放；反馈三种结果提示；设置页四块、关于页开门即检查更新；打印引擎与 40 号成果未触碰；逐条见 V49b第二批定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    /// <summary>以 instance-probe 起一个真子进程，返回其退出码（超时/起不来为 -1）。</summary>
    private static int RunProbeChild(string exe)
    {
        // Every failure path, whether a start error, a null process or a timeout, ends at the -1
        // return below.
        try
        {
            // No shell and no window, so the child runs headless and ExitCode can be read.
            using var p = Process.Start(new ProcessStartInfo(exe, "--instance-probe") { UseShellExecute = false, CreateNoWindow = true });
            // Waits up to 30 s and returns the child's exit code when it finishes in time.
            if (p != null && p.WaitForExit(30000)) return p.ExitCode;
            // On timeout the whole process tree is killed so no stray instance keeps holding the
            // mutex; the result is then -1.
            try { p?.Kill(true); } catch { }
        }
        catch { }
        // -1 matches no probe code, so the caller's equality checks fail.
        return -1;
    }

    // =================== 自检入口归一化 / 关闭提示窗正文 ===================

    internal static string SelfTestGateAndClosePromptUi()
    {
        var sb = new StringBuilder();
        var bad = new List<string>();
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 缺1 自检入口归一化 + 收尾释放托盘交退出码 + 结论上 stdout ========");
            // Cases cover double dash, slash, no prefix, surrounding spaces with upper case, and
            // mixed case. Each must normalise to the lower-case gate name.
            var forms = new[] { "--SelfTest", "/selftest", "selftest", " -FORMTEST ", "--ThemeTest" };
            var got = forms.Select(f => App.SelfTestGate(new[] { f })).ToList();
            // With several arguments, non-flag entries are skipped and the first test flag wins,
            // so "dialogtest" beats the later "--selftest". With no test flag the result is null,
            // which means normal start-up.
            string first = App.SelfTestGate(new[] { "foo.pdf", "/dialogtest", "--selftest" }), none = App.SelfTestGate(new[] { "foo.pdf", "--verbose" });
            // Also checks that HasFlag matches instance-probe regardless of case and prefix.
            sb.AppendLine("— 归一化：" + string.Join(" ", forms.Select((f, i) => $"\"{f}\"→{got[i] ?? "null"}")) + $"；多旗标取首个→{first}；无旗标→{none ?? "null"}；instance-probe 认大小写前缀={App.HasFlag(new[] { "--Instance-Probe" }, "instance-probe")}");
            Check(bad, "缺1 自检旗标大小写与 --、/ 前缀一律归一（首个测试旗标生效，无旗标＝正常启动）",
                got.SequenceEqual(new[] { "selftest", "selftest", "selftest", "formtest", "themetest" }) && first == "dialogtest" && none == null
                && App.HasFlag(new[] { "--Instance-Probe" }, "instance-probe"));
            // The lines are built as if the selftest gate finished with exit code 0 and 1, so the
            // pass and fail forms can be compared.
            string pass = GateAsciiLine("selftest", 0), fail = GateAsciiLine("selftest", 1);
            sb.AppendLine($"— 结论行：{pass} ｜ {fail} ｜ {GateResultLine("selftest", 1)}");
            // The ASCII line must start with "[selftest/selftest] result=PASS elapsed=" and
            // contain " exit=0 segments=". Every character must be below 128, and the Chinese line
            // must report the same exit code.
            Check(bad, "缺1 stdout 结论行全 ASCII 且带结果/用时/退出码/段数，中文行同码",
                pass.StartsWith("[selftest/selftest] result=PASS elapsed=") && pass.Contains(" exit=0 segments=") && fail.Contains("result=FAIL") && fail.Contains("exit=1")
                && pass.All(ch => ch < 128) && GateResultLine("selftest", 1).Contains("退出码=1"));
            var tw = new MainWindow();
            TrayIcon.HideToTray(tw);
            bool before = TrayIcon.IsVisible;
            // Checks that Dispose alone removes the icon, so the exit path does not depend on
            // anything running after Environment.Exit.
            TrayIcon.Dispose();   // FinishGate 在 Environment.Exit 之前做的同一步
            Check(bad, "缺1 收尾释放托盘：进托盘后 Dispose 即图标消失（Environment.Exit 不等 Dispose）", before && !TrayIcon.IsCreated);

            // 真子进程复现：起 formtest（不能起 selftest，否则无限递归），核 stdout 结论行与退出码
            string outText = ""; int exit = -1;
            try
            {
                // The mixed-case, single-dash flag checks normalisation in a real process.
                var psi = new ProcessStartInfo(SingleInstance.CurrentExePath, "-FormTest")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
                using var p = Process.Start(psi);
                // Standard output is read asynchronously before waiting, so a child that fills the
                // pipe buffer cannot block while this process waits for it to exit.
                var read = p.StandardOutput.ReadToEndAsync();
                // Allows up to 180 s. The output is taken only after exit; on timeout the tree is
                // killed and exit stays -1.
                if (p.WaitForExit(180000)) { exit = p.ExitCode; outText = read.Result; }
                else { try { p.Kill(true); } catch { } }
            }
            catch (Exception ex) { sb.AppendLine("— 子进程起不来：" + ex.Message); }
            // Lines are trimmed so a trailing carriage return from CRLF output does not break the
            // prefix match.
            var line = outText.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("[selftest/formtest] result="));
            sb.AppendLine($"— 真子进程「-FormTest」：退出码={exit} 结论行=\"{line}\"");
            // The exit code must be 0 or 1, and the line must contain " exit=N " with the same N
            // and the matching PASS or FAIL word.
            Check(bad, "缺1 真子进程复现：「-FormTest」归一后进 formtest 门禁、自行退出，stdout 结论行与退出码一致",
                line != null && (exit == 0 || exit == 1) && line.Contains(" exit=" + exit + " ") && line.Contains(exit == 0 ? "result=PASS" : "result=FAIL"));

            sb.AppendLine("======== 缺2 关闭提示窗正文与托盘行为对齐 ========");
            // Reads the Chinese text before switching language, because Res follows the current
            // language.
            string zh = Res("s.ClosePromptBody"), body = ClosePromptWindow.BodyText(false);
            App.ApplyLanguage(AppLanguage.EnUS);
            string en = Res("s.ClosePromptBody");
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine($"— 正文：中=\"{zh}\" 英=\"{en}\" 窗口正文=\"{body}\"");
            // All three must equal the expected constants character for character; BodyText(false)
            // must give the plain Chinese body.
            Check(bad, "缺2 关闭提示窗正文＝「最小化到系统托盘继续运行，还是完全退出」（中英逐字）", zh == ExpectedClosePromptBodyZh && en == ExpectedClosePromptBodyEn && body == ExpectedClosePromptBodyZh);
        }
        catch (Exception ex) { bad.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally { TrayIcon.Dispose(); }
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49缺陷返修定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return bad.Count == 0
            ? "通过（旗标归一五例＋多旗标取首个；ASCII 结论行；收尾释放托盘；真子进程 -FormTest 自行退出且结论行与退出码一致；关闭提示窗正文中英逐字对齐托盘口径；逐条见 V49缺陷返修定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    // =================== 预览交互（缩放 + 翻页） ===================

    internal static string PreviewZoomAndPagingUi()
    {
        var sb = new StringBuilder();
        var fails = new List<string>();
        // Saved so finally can restore it. Closing the preview or main windows would otherwise be
        // able to shut the application down.
        var oldMode = Application.Current.ShutdownMode;
        // A per-run GUID directory keeps samples from different runs apart; it is deleted after
        // the report is written.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492c-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // 预览窗与主窗口关闭不得带走应用
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 47 号·翻页（上一页／第 x / N 页／下一页 + PgUp/PgDn 统一走 GoToPage）========");
            // Paging checks run first and write into the same report and failure list.
            fails.AddRange(PreviewPaging(sb, dir));

            sb.AppendLine("======== 46 号·Ctrl+滚轮缩放（档位 25~400% / 指针锚点 / 按目标 DPI 重渲染 / −＋按钮）========");
            string pdf = Path.Combine(dir, "zoom.pdf");
            // Two A4 pages with ink from 10 mm to 209.5 mm, which gives a page wide enough to
            // scroll horizontally when zoomed.
            BuildInkPdf(pdf, 2, 10, 209.5);
            var w = new MainWindow();
            w.ShowPanelForTest("print");
            var pv = w.CreatePreviewWindow(w.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf }));
            pv.LoadForTest(pdf, PageOverflowScanner.Scan(pdf), null);
            var fe = pv.Content as FrameworkElement;
            // Relayout applies a fixed 1080 × 720 layout and then pumps the dispatcher to Loaded
            // priority, so zoom re-renders and scroll offsets settle before they are read.
            void Relayout() { fe?.Measure(new Size(1080, 720)); fe?.Arrange(new Rect(0, 0, 1080, 720)); fe?.UpdateLayout(); PumpToLoaded(); }
            Relayout();
            // 120 is one wheel notch. Thirty Ctrl+wheel notches are enough to reach the cap, so
            // the value read afterwards is the ceiling.
            for (int i = 0; i < 30; i++) pv.WheelForTest(120, true, 0, 0);
            PumpToLoaded();
            double max = pv.ZoomPercentForTest;
            // Read right after the zoom-in pump, so it is the DPI used for the 400% render.
            var dpiMax = pv.LastRenderDpiForTest;
            // Thirty notches back down reach the floor.
            for (int i = 0; i < 30; i++) pv.WheelForTest(-120, true, 0, 0);
            double min = pv.ZoomPercentForTest;
            sb.AppendLine($"— 档位：连滚 30 格上→{max}%（出图 DPI {dpiMax}）下→{min}%");
            Check(fails, "增1 Ctrl+滚轮档位封顶 400%、封底 25%", max == 400 && min == 25);
            // The last render DPI must equal RenderDpi(400), which shows the bitmap was
            // re-rendered rather than stretched.
            Check(fails, "增1 缩放后按目标 DPI 重新出图（400% → RenderDpi(400)），不是拉伸旧位图", dpiMax == PreviewWindow.RenderDpi(400));

            // 指针锚点：200% 下视口居中，指针在视口中线，放大一格后横向偏移须朝指针方向走
            pv.ZoomToForTest(200);
            Relayout();
            var sv = pv.PageScrollForTest;
            sv?.ScrollToHorizontalOffset(sv.ScrollableWidth / 2);
            sv?.UpdateLayout();
            // The pointer x is the centre of the viewport; h0 and z0 are the offset and zoom
            // before the notch.
            double x = sv == null ? 0 : sv.ViewportWidth / 2, h0 = sv?.HorizontalOffset ?? 0, z0 = pv.ZoomPercentForTest;
            // One Ctrl+wheel notch up at the pointer; 40 is the pointer's y in the viewport.
            pv.WheelForTest(120, true, x, 40);
            Relayout();
            double z1 = pv.ZoomPercentForTest, h1 = sv?.HorizontalOffset ?? 0;
            // The anchor formula keeps the content under the pointer fixed: (h0 + x) × z1 / z0 −
            // x. For example, h0 = 300, x = 500, 200% → 250% gives 800 × 1.25 − 500 = 500.
            sb.AppendLine($"— 锚点：{z0}%→{z1}% 横向偏移 {h0:0.#}→{h1:0.#}（指针 x={x:0.#}；按锚点公式应到 {(h0 + x) * z1 / z0 - x:0.#}）可滚宽={(sv == null ? -1 : sv.ScrollableWidth):0.#}");
            // The check only requires the offset to move more than half a pixel towards the
            // pointer, not to match the formula exactly.
            Check(fails, "增1 Ctrl+滚轮以指针为锚点：放大后视口朝指针处跟进（不是钉在左上角）",
                sv != null && z1 > z0 && h1 > h0 + 0.5);

            // 信息条「−」「＋」与滚轮同一档位表
            var buttons = fe == null ? new List<Button>() : FindDerived(fe, typeof(Button)).Cast<Button>().ToList();
            // Button text is the string content, or else the joined text of its TextBlocks,
            // trimmed.
            string Text(Button b) => (b.Content as string ?? string.Concat(FindDerived(b, typeof(TextBlock)).Cast<TextBlock>().Select(t => t.Text))).Trim();
            // Accepts the Unicode minus, the ASCII hyphen and the full-width hyphen.
            var minus = buttons.FirstOrDefault(b => Text(b) is "−" or "-" or "－");
            var plus = buttons.FirstOrDefault(b => Text(b) is "＋" or "+");
            // Starting from 100% makes the one-step-up and one-step-down result predictable.
            pv.ZoomToForTest(100);
            plus?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            double zPlus = pv.ZoomPercentForTest;
            minus?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            double zMinus = pv.ZoomPercentForTest;
            sb.AppendLine($"— −／＋ 按钮：找到＝{minus != null}/{plus != null}；100%→＋→{zPlus}%→−→{zMinus}%；读数=\"{pv.ZoomReadoutForTest}\"；缩略图宽={ThumbImageWidth(pv):0.#}");
            // Plus must move above 100 and minus must return to within 0.01 of 100, which shows
            // the buttons use the same step table as the wheel.
            Check(fails, "47 号 信息条补「−」「＋」缩放按钮，各走一档（与 Ctrl+滚轮同一档位表）",
                minus != null && plus != null && zPlus > 100 && Math.Abs(zMinus - 100) < 0.01);
            // Thumbnails must still render after zooming; the width of the first thumbnail image
            // must be above 0.
            Check(fails, "增1 缩放只动大图：缩略图照常出图（首格图片宽>0）", ThumbImageWidth(pv) > 0);
            pv.Close();
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { fails.Add("V4.9.2c 异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally { Application.Current.ShutdownMode = oldMode; }
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V492c预览交互定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        // The sample directory is removed only after the report has been written; errors are
        // ignored.
        try { Directory.Delete(dir, true); } catch { }
        return fails.Count == 0
            ? "通过（翻页前进后退/边界 no-op/按钮置灰/翻页保留缩放/缩略图高亮同步/非 Ctrl 滚轮不翻页/PgUp·PgDn/Ctrl+0·Ctrl+1；Ctrl+滚轮 25~400% 封顶封底、按 RenderDpi 重出图、以指针为锚点；信息条 −／＋ 各走一档；逐条见 V492c预览交互定位.txt）"
            : "失败：" + string.Join("；", fails);
    }

    // =================== 页码范围全角解析 / 打印计划前提 ===================

    private static List<string> FullWidthRangeParsing(StringBuilder sb)
    {
        var f = new List<string>();
        // ParseRange returns zero-based page indices limited to 1..RangeTotal; J below prints them
        // one-based.
        int[] one = BatchPrinter.ParseRange("１", RangeTotal);
        int[] span = BatchPrinter.ParseRange("３－５", RangeTotal);
        int[] mixed = BatchPrinter.ParseRange("1，３-5,１０", RangeTotal);
        // Pages 13–15 exceed the 12-page total and must be dropped silently, leaving only page 1.
        int[] beyond = BatchPrinter.ParseRange("1,13-15", RangeTotal);
        // Times the absurd range. Walking every page up to int.MaxValue would exceed the 1000 ms
        // limit, so a clamped parse is expected.
        var sw = Stopwatch.StartNew();
        int[] absurd = BatchPrinter.ParseRange("1-2147483647", RangeTotal);
        sw.Stop();
        // Adds 1 to each index so the report shows page numbers as users type them.
        string J(int[] a) => string.Join(",", a.Select(i => i + 1));
        sb.AppendLine($"— 全角\"１\"→[{J(one)}]；\"３－５\"→[{J(span)}]；混排\"1，３-5,１０\"→[{J(mixed)}]；超范围\"1,13-15\"→[{J(beyond)}]；荒谬区间\"1-2147483647\"→{absurd.Length} 页（{sw.ElapsedMilliseconds} ms）");
        // The full-width "１" gives index 0, and the full-width "３－５" gives indices 2, 3 and 4.
        Check(f, "修1 全角数字与全角连字符归一：\"１\"→第 1 页、\"３－５\"→第 3~5 页", one.SequenceEqual(new[] { 0 }) && span.SequenceEqual(new[] { 2, 3, 4 }));
        // The mixed text must give the same indices as its half-width form: 1, 3–5, 10 → 0, 2, 3,
        // 4, 9.
        Check(f, "修1 全半角混排（含全角逗号）与半角同解", mixed.SequenceEqual(new[] { 0, 2, 3, 4, 9 }));
        Check(f, "修1 超出总页数的页码仍静默忽略（打印行为不变）", beyond.SequenceEqual(new[] { 0 }));
        // The absurd range must give exactly the 12 valid pages and finish in under a second.
        Check(f, "修1 荒谬区间有护栏：不逐页枚举天文数字，只落在 1..总页数", absurd.Length == RangeTotal && sw.ElapsedMilliseconds < 1000);
        return f;
    }

    private static List<string> EmptyRangeFallsBackToAllPages(StringBuilder sb)
    {
        var f = new List<string>();
        // Default options, so no parity or other filter narrows the sequence.
        var opt = new PrintOptions();
        // A null range gives every page of the 5: indices 0 to 4.
        var all = PrintPlan.PageSequence(5, null, null, opt).ToArray();
        // "99" has no valid page in 5. The sequence must fall back to all pages rather than print
        // nothing.
        var empty = PrintPlan.PageSequence(5, "99", null, opt).ToArray();
        // "2-3" gives indices 1 and 2.
        var some = PrintPlan.PageSequence(5, "2-3", null, opt).ToArray();
        sb.AppendLine($"— PageSequence(5)：不给范围→[{string.Join(",", all)}]；范围零有效(\"99\")→[{string.Join(",", empty)}]；\"2-3\"→[{string.Join(",", some)}]");
        Check(f, "修6 前提：范围解析为空集时 PageSequence 回退打全部（行为原样保留，状态列警告只是如实告知）",
            all.SequenceEqual(new[] { 0, 1, 2, 3, 4 }) && empty.SequenceEqual(all) && some.SequenceEqual(new[] { 1, 2 }));
        return f;
    }

    // =================== 逐文件作业摘要行与转换行 ===================

    private static List<string> JobLogLines(StringBuilder sb, string dir)
    {
        var fails = new List<string>();
        string pdf = Path.Combine(dir, "log-near.pdf");
        // Two pages with near-edge ink give the near-edge warning from a real scan.
        BuildInkPdf(pdf, 2, 10, 209.5);
        var job = new PrintJob { FilePath = pdf, Kind = DocKind.Pdf };
        // Landscape, black-and-white and custom 80% scale give distinct text fields that the
        // summary check looks for.
        var opt = new PrintOptions { Orientation = OrientationMode.Landscape, Color = ColorMode.BlackWhite, Scale = ScaleMode.Custom, ScalePercent = 80 };
        // Arguments after the options are: engine, page count 2, copies 3, printer name and result
        // text; each must appear in the summary.
        string summary = JobLog.Summary(job, opt, "pdfium", 2, 3, "Microsoft Print to PDF", Res("s.StatusDoneRow"));
        // 595.28 × 841.89 pt is A4, so the line must name A4 and 210.0×297.0mm. The 2.3 s duration
        // must appear as "2.3".
        string conv = JobLog.Conversion("com", TimeSpan.FromSeconds(2.3), 2, new System.Drawing.SizeF(595.28f, 841.89f));
        // 两级警告：贴边来自真扫描；越出页面 pdfium 扫不出（裁在页框内），按同一结构补一页造出来
        var scan = PageOverflowScanner.Scan(pdf);
        // Adds a beyond-page entry for page 3 with a 12 mm overflow on the right edge. Its edge
        // text is copied from the first scanned page, or null if the scan found none.
        scan.Pages.Add(new PageOverflow { PageNumber = 3, Kind = PageOverflowKind.BeyondPage, WorstEdge = OverflowEdge.Right, WorstEdgeText = scan.Pages.FirstOrDefault()?.WorstEdgeText, MaxMm = 12 });
        var warns = JobLog.OverflowWarnings(scan);
        var all = new[] { summary, conv }.Concat(warns).ToList();
        sb.AppendLine("— 作业摘要行：" + summary);
        sb.AppendLine("— 转换行：" + conv);
        foreach (var x in warns) sb.AppendLine("— 警告行：" + x);
        // Each expected field must appear in the summary as a substring.
        Check(fails, "改2 作业摘要行逐字段齐（文件/类型/引擎/页数/纸张方向/缩放生效值/黑白彩色/份数/打印机/结果）",
            new[] { job.Name, FileClassifier.KindText(DocKind.Pdf), "pdfium", "2 页", "横向", "80%", "黑白", "3 份", "Microsoft Print to PDF", Res("s.StatusDoneRow") }.All(summary.Contains));
        Check(fails, "改2 转换行带引擎、耗时与页面尺寸", conv.Contains("com") && conv.Contains("2.3") && conv.Contains("A4") && conv.Contains("210.0×297.0mm"));
        // Exactly two warning lines with different wording, one of them listing pages 1 and 2 from
        // the real scan.
        Check(fails, "改2 两级警告（越出页面 / 进入不可打印带）各一行、措辞分得开", warns.Count == 2 && warns[0] != warns[1] && warns.Any(x => x.Contains("第 1、2 页")));
        // Rejects leftover {0}/{1} placeholders and any "s." followed by a capital letter, which
        // is the shape of an unresolved key.
        Check(fails, "改2 日志行无 {0} 之类未填占位符、无未解析键", all.All(x => !x.Contains("{0}") && !x.Contains("{1}") && !System.Text.RegularExpressions.Regex.IsMatch(x, @"\bs\.[A-Z]")));
        return fails;
    }

    // =================== 打印预览 ===================

    private static List<string> PrintPreviewChecks(StringBuilder sb, string dir)
    {
        var fails = new List<string>();
        string pdf = Path.Combine(dir, "preview5.pdf");
        // Five pages, all with ink reaching 209.5 mm, so every page is near the edge.
        BuildInkPdf(pdf, 5, 10, 209.5);
        OverflowScan scan = PageOverflowScanner.Scan(pdf);
        var w = new MainWindow();
        w.ShowPanelForTest("print");
        var row = w.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf });
        // 范围 2-5 再叠奇数页：打印只出第 3、5 两页，预览也只能显示这两页
        row.RangeText = "2-5";
        // Parity is set on the window's active options, which the preview reads when it is created
        // next.
        w.ActiveOptions.PageParity = PageParityMode.OddOnly;
        var pv = w.CreatePreviewWindow(row);
        pv.LoadForTest(pdf, scan, null);
        var fe = pv.Content as FrameworkElement;
        // The fixed layout and pump build the thumbnails and readouts before they are inspected.
        fe?.Measure(new Size(1080, 720));
        fe?.Arrange(new Rect(0, 0, 1080, 720));
        fe?.UpdateLayout();
        PumpToLoaded();
        sb.AppendLine($"— 标题=\"{pv.Title}\" 页数={pv.Pages.Count}（范围 2-5＋奇数页）页码读数=\"{pv.PageReadoutForTest}\" 缩放读数=\"{pv.ZoomReadoutForTest}\"；超界样张 问题页={scan.OverflowPageCount}/{scan.PageCount} 纸张={scan.PaperText}");
        // With two pages left, the readout must read "第 1 / 2 页".
        Check(fails, "改3 预览标题带文件名，信息条逐字段（第 x / N 页、视图缩放 x%）",
            pv.Title != null && pv.Title.Contains(row.Name) && pv.PageReadoutForTest == "第 1 / " + pv.Pages.Count + " 页" && pv.ZoomReadoutForTest.StartsWith("视图缩放"));
        // The preview's page list must equal PrintPlan.PageSequence for the same range, override
        // and options.
        Check(fails, "改3 页序与打印同源：范围与奇偶过滤后只显示将打印的第 3、5 页（＝PrintPlan.PageSequence）",
            pv.Pages.SequenceEqual(new[] { 2, 4 }) && pv.Pages.SequenceEqual(PrintPlan.PageSequence(5, row.RangeText, row.Override, w.ActiveOptions)));
        // Every one of the 5 pages has the same near-edge ink, so the scan must mark all 5.
        Check(fails, "改1↔改3 超界标注同源：预览用的体检结果与扫描一致（5 页贴边）", scan.Scanned && scan.OverflowPageCount == 5);

        // 点缩略图切页
        var thumb = pv.Thumbs.Items.Count > 1 ? (pv.Thumbs.Items[1] as StackPanel)?.Children[0] as UIElement : null;
        // Raises a mouse-down followed by a mouse-up, the pair the thumbnail reacts to as a click.
        foreach (var ev in new[] { UIElement.MouseLeftButtonDownEvent, UIElement.MouseLeftButtonUpEvent })
            thumb?.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left) { RoutedEvent = ev });
        PumpToLoaded();
        sb.AppendLine($"— 点第 2 格缩略图 → 当前页下标={pv.ShownIndex} 读数=\"{pv.PageReadoutForTest}\"");
        Check(fails, "改3 点缩略图切到那一页", thumb != null && pv.ShownIndex == 1);

        // 「加入打印队列」＝勾选该行 + 一句日志 + 关窗
        row.Checked = false;
        bool closed = false;
        pv.Closed += (_, _) => closed = true;
        // The button is found by its localized text, so this runs under Chinese.
        var btn = fe == null ? null : FindDerived(fe, typeof(Button)).Cast<Button>().FirstOrDefault(b =>
            (b.Content as string ?? string.Concat(FindDerived(b, typeof(TextBlock)).Cast<TextBlock>().Select(t => t.Text))) == Res("s.PvAddToQueue"));
        btn?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        PumpToLoaded();
        var tail = "";
        var added = Res("s.PvAddedLog") + row.Name;
        // Polls the log tail up to 24 times, about 6 seconds, for the added-to-queue line.
        for (int i = 0; i < 24 && !tail.Contains(added); i++) { tail = FileLogger.RecentLines(40); if (!tail.Contains(added)) Thread.Sleep(250); }
        sb.AppendLine($"— 加入打印队列：按钮在位={btn != null} 行已勾选={row.Checked} 窗口已关={closed} 日志有\"{added}\"={tail.Contains(added)}");
        Check(fails, "改3「加入打印队列」＝勾选该行＋一句日志＋关窗", btn != null && row.Checked && closed && tail.Contains(added));

        // 缓存：PDF 直接用原件；Office 第二次打开命中缓存、不再转换
        var docx = Path.Combine(dir, "cache.docx");
        // One section, one 3000-twip column, built only to have a document job to use as the cache
        // key.
        BuildDocx(docx, 11906, 1440, 1440, new[] { 3000 });
        var job = new PrintJob { FilePath = docx, Kind = DocKind.Word };
        // The cache path is TmpDir/preview/<key>.pdf. Planting a PDF there makes the next
        // EnsurePdf call a cache hit.
        var cached = Path.Combine(AppPaths.TmpDir, "preview", PreviewCache.KeyOf(job) + ".pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(cached));
        BuildSamplePdf(cached);
        int conversions = 0;
        string got, err, pdfGot;
        bool hit, pdfHit;
        try
        {
            // Each call to the conversion callback increments the counter, so any conversion shows
            // up as a non-zero count.
            got = PreviewCache.EnsurePdf(job, _ => conversions++, out hit, out err);
            // A PDF job must come back as the original file path, with hit set to false.
            pdfGot = PreviewCache.EnsurePdf(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf }, _ => conversions++, out pdfHit, out _);
        }
        finally { try { File.Delete(cached); } catch { } }
        sb.AppendLine($"— 缓存：Office 第二次命中={hit} 取到缓存件={got == cached} 转换次数={conversions} err={err}；PDF 用原件={pdfGot == pdf}");
        // Requires a hit, the planted path returned, zero conversions, and the original PDF path
        // with no hit.
        Check(fails, "改3 缓存命中第二次不再转换（Office 同版本同通道直接取缓存 PDF；PDF 就用原件）",
            hit && got == cached && conversions == 0 && pdfGot == pdf && !pdfHit);
        return fails;
    }

    // =================== 出图：设置页与关于页 / 关闭提示窗 / 超界与预览 / 检查更新弹窗 ===================

    /// <summary>把一块内容挂到主题底色宿主上按给定宽排版（供 SnapFlat 出特写）。</summary>
    private static FrameworkElement HostFlat(FrameworkElement content, double width)
    {
        // A missing brush resource gives null, and the border then has no background.
        var host = new Border { Background = Application.Current.TryFindResource("WindowBgBrush") as Brush, Width = width, Child = content };
        // Infinite height lets the content take its natural height at the given width.
        host.Measure(new Size(width, double.PositiveInfinity));
        // Arranges at the desired size so the host has a fixed, final size before it is captured.
        host.Arrange(new Rect(host.DesiredSize));
        // UpdateLayout finishes any pending layout, so the capture sees the final arrangement.
        host.UpdateLayout();
        return host;
    }

    /// <summary>出图段收尾：说明写进 log；报告里有截图失败/元素未渲染即判失败。</summary>
    private static int RenderVerdict(string log, StringBuilder sb, int bad, string note)
    {
        // The report text is searched for the screenshot-failure and not-rendered markers.
        var text = sb.ToString();
        // Passes only if no failure bit is set and neither marker appears anywhere in the text.
        bool pass = bad == 0 && text.IndexOf("(截图失败") < 0 && text.IndexOf("(元素未渲染") < 0;
        text += "\r\n说明：" + note + (pass ? " 判定：通过" : " 判定：以自检行与逐条数字为准（本段含失败/未渲染）");
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true)); } catch { }
        // A pass returns bad, which is 0. Otherwise bit 1 is forced on, so a marker found with bad
        // = 0 still returns 1, and bad = 2 becomes 3.
        return pass ? bad : bad | 1;
    }

    /// <summary>四项导航的侧栏、设置页（打印机属性按钮贴卡片右缘）、关于页（检查更新），浅/深各一遍。</summary>
    internal static int SidebarSettingsAboutRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        try
        {
            // Each theme gets a full pass, with language reset to Chinese each time.
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var tag = theme == AppTheme.Dark ? "深色" : "浅色";
                var ws = new MainWindow();
                ws.ShowPanelForTest("settings");
                // The window is laid out at 1120 × 700 before the page is searched for, so the
                // SettingsPage exists in the tree.
                ws.UpdateLayoutForTest(1120, 700);
                var sp = FindByType(ws.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
                // Renders the whole window and ORs its failure bit into bad; the named elements
                // are passed for checking.
                bad |= RenderWindow("V47设置页" + tag + "自检.txt", "V47设置页-" + tag + ".png", ws, 1120, 700, new[] { "Nav", "SettingsHost" }, 0);
                var props = sp?.FindName("BtnOpenPrinterProps") as FrameworkElement;
                // The close-up captures the button's parent row, or the button itself when the
                // parent is not a FrameworkElement.
                sb.AppendLine($"—{tag}：设置页整窗（侧栏四项：打印任务/历史/设置/关于）；打印机属性所在行特写：" + SnapFlat(props?.Parent as FrameworkElement ?? props, "V47设置页按钮行-" + tag + ".png", 144));
                var wa = new MainWindow();
                wa.ShowPanelForTest("about");
                bad |= RenderWindow("V47关于页" + tag + "自检.txt", "V47关于页-" + tag + ".png", wa, 1120, 700, new[] { "Nav", "AboutHost" }, 0);
                var nav = wa.FindName("Nav") as FrameworkElement;
                sb.AppendLine($"—{tag}：关于页整窗（检查更新在首块）；侧栏特写：" + SnapFlat(nav, "V47侧栏四项-" + tag + ".png", 144));
            }
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); bad |= 1; }
        // Resetting after the try means the baseline is restored even after an exception.
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        return RenderVerdict(log, sb, bad, "V4.7 New_UI 风格走查——侧栏只剩四项且各带图标、设置页打印机属性按钮随行铺到卡片右缘、关于页开门即检查更新；浅/深各一套。");
    }

    /// <summary>关闭提示窗（空闲/任务中）、设置页「关闭窗口时」三选、关于页反馈入口，浅/深各一遍。</summary>
    internal static int ClosePromptAndFeedbackRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        try
        {
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var tag = theme == AppTheme.Dark ? "深色" : "浅色";
                foreach (var busy in new[] { false, true })
                {
                    // Builds the prompt in both states: idle, and with a task running.
                    var pw = new ClosePromptWindow(busy);
                    var content = pw.Content as FrameworkElement;
                    // The content is detached from the window first, because WPF gives an element
                    // only one parent and HostFlat needs to re-parent it.
                    pw.Content = null;
                    sb.AppendLine($"—{tag}：关闭提示窗（{(busy ? "任务中·带中断警示" : "空闲")}）正文=\"{pw.BodyLine}\"：" + SnapFlat(content == null ? null : HostFlat(content, 480), $"V49关闭提示窗-{(busy ? "任务中" : "空闲")}-{tag}.png", 144));
                }
                var ws = new MainWindow();
                ws.ShowPanelForTest("settings");
                ws.UpdateLayoutForTest(1120, 700);
                var sp = FindByType(ws.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
                // Renders the settings window with the close-behaviour row and ORs in its failure
                // bit.
                bad |= RenderWindow("V49设置页" + tag + "自检.txt", "V49设置页关闭行为-" + tag + ".png", ws, 1120, 700, new[] { "Nav", "SettingsHost" }, 0);
                var box = sp?.FindName("CloseBox") as ComboBox;
                // Lists the combo box item contents in the report; a missing box lists nothing.
                sb.AppendLine($"—{tag}：设置页「关闭窗口时」三选（{string.Join("/", box?.Items.Cast<ComboBoxItem>().Select(i => i.Content) ?? Enumerable.Empty<object>())}）特写：" + SnapFlat(box?.Parent as FrameworkElement ?? box, "V49关闭行为行-" + tag + ".png", 144));
                var wa = new MainWindow();
                wa.ShowPanelForTest("about");
                bad |= RenderWindow("V49关于页" + tag + "自检.txt", "V49关于页反馈-" + tag + ".png", wa, 1120, 700, new[] { "Nav", "AboutHost" }, 0);
                sb.AppendLine($"—{tag}：关于页（检查更新 / 问题反馈 / 日志目录）整窗出图");
            }
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); bad |= 1; }
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        return RenderVerdict(log, sb, bad, "V4.9 改进版验收——关闭提示窗两态（空闲/任务中追加中断警示，默认按钮＝最小化到托盘）、设置页关闭行为三选、关于页问题反馈入口；浅/深各一套。不含任何 PDF 功能。");
    }

    /// <summary>设置页精简四块、关于页精简标题块＋反馈提示行（中英两态），托盘菜单文案入日志。</summary>
    internal static int TrimmedSettingsAboutRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        try
        {
            // The theme stays light here; this probe varies language instead.
            App.ApplyTheme(AppTheme.Light);
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
            {
                App.ApplyLanguage(lang);
                var tag = lang == AppLanguage.EnUS ? "英文" : "中文";
                var ws = new MainWindow();
                ws.ShowPanelForTest("settings");
                bad |= RenderWindow("V49b设置页" + tag + "自检.txt", "V49b设置页四块-" + tag + ".png", ws, 1120, 700, new[] { "Nav", "SettingsHost" }, 0);
                var wa = new MainWindow();
                wa.ShowPanelForTest("about");
                wa.UpdateLayoutForTest(1120, 700);
                // The AboutPage is taken from the laid-out window so the feedback note shows up in
                // the window capture.
                var about = FindByType(wa.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
                // The successful browser-open-and-copy result is used, so the note row is visible
                // before rendering.
                var note = about?.ShowFeedbackJump(new FeedbackSite.Jump { BrowserLaunched = true, Url = "https://feedback.example/selftest", LogPathCopied = true, LogDirectory = FileLogger.LogDirectory });
                bad |= RenderWindow("V49b关于页" + tag + "自检.txt", "V49b关于页反馈提示-" + tag + ".png", wa, 1120, 700, new[] { "Nav", "AboutHost" }, 0);
                var menu = TrayIcon.MenuForTest();
                sb.AppendLine($"—{tag}：设置页四块整窗；关于页（精简标题块，反馈后提示行=\"{note}\"）整窗；托盘提示=\"{TrayIcon.TipText}\" 菜单=[{string.Join(" / ", menu.Items.OfType<MenuItem>().Select(i => i.Header))}]");
                // The tray is disposed each round and again after the loop, so no icon outlives
                // the probe even after an exception.
                TrayIcon.Dispose();
            }
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); bad |= 1; }
        TrayIcon.Dispose();
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        return RenderVerdict(log, sb, bad, "41 号第二批走查——设置页只剩打印机/外观/关闭行为/报告四块、关于页开门即检查更新且反馈后出提示行（中英两态）；托盘右键菜单是弹出层，文案入本日志核对。");
    }

    /// <summary>状态列「内容超界」黄警告（浅/深）、预览窗（超界红斜纹＋版心框、信息条）。</summary>
    internal static int OverflowStatusAndPreviewRender(string log)
    {
        var sb = new StringBuilder();
        int bad = 0;
        // A per-run GUID directory for the two sample PDFs, deleted at the end.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492R-" + Guid.NewGuid().ToString("N"));
        // Saved so finally can restore it after preview windows are closed.
        var oldMode = Application.Current.ShutdownMode;
        try
        {
            Directory.CreateDirectory(dir);
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string near = Path.Combine(dir, "near-edge.pdf"), ok = Path.Combine(dir, "ok.pdf");
            BuildInkPdf(near, 2, 10, 209.5);
            // Ink from 20 mm to 80 mm sits well inside the page, so this file produces no overflow
            // status.
            BuildInkPdf(ok, 1, 20, 80);
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var tag = theme == AppTheme.Dark ? "深色" : "浅色";
                var w = new MainWindow();
                w.ShowPanelForTest("print");
                foreach (var f in new[] { ok, near })
                {
                    var j = new PrintJob { FilePath = f, Kind = DocKind.Pdf };
                    // The scan is attached as diagnostics, which OverflowStatusText reads.
                    j.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(f) };
                    // Returns true and the warning text only when the scan found overflow;
                    // otherwise the row shows the done text.
                    bool has = MainWindow.OverflowStatusText(j, out string text);
                    // An overflowing file becomes a Warn row and a clean one an Ok row, so both
                    // heights can be compared in one capture.
                    w.AddRowForTest(j).SetStatus(has ? text : Res("s.StatusDoneRow"), false, has ? RowStatusKind.Warn : RowStatusKind.Ok);
                    sb.AppendLine($"—{tag}：{Path.GetFileName(f)} 状态=\"{(has ? text : Res("s.StatusDoneRow"))}\"");
                }
                w.UpdateLayoutForTest(1120, 700);
                // Pumps to Loaded so the new rows are realised before the grid is captured.
                PumpToLoaded();
                bad |= RenderWindow("V492状态列" + tag + "自检.txt", "V492状态列超界警告-" + tag + ".png", w, 1120, 700, new[] { "Grid" }, 0);
            }
            // The preview is captured in the light theme only.
            App.ApplyTheme(AppTheme.Light);
            var pw = new MainWindow();
            pw.ShowPanelForTest("print");
            var pv = pw.CreatePreviewWindow(pw.AddRowForTest(new PrintJob { FilePath = near, Kind = DocKind.Pdf }));
            // The scan is passed in so the preview draws the overflow marks.
            pv.LoadForTest(near, PageOverflowScanner.Scan(near), null);
            PumpToLoaded();
            bad |= RenderWindow("V492预览自检.txt", "V492预览超界标注-浅色.png", pv, 1080, 720, null, 0);
            sb.AppendLine($"—浅色：预览窗 标题=\"{pv.Title}\" 读数=\"{pv.PageReadoutForTest}\"/\"{pv.ZoomReadoutForTest}\"（超界红斜纹＋版心虚线框＋类型标签）");
            pv.Close();
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); bad |= 1; }
        finally { Application.Current.ShutdownMode = oldMode; }
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        // Deleted after ShutdownMode has been restored; errors are ignored.
        try { Directory.Delete(dir, true); } catch { }
        return RenderVerdict(log, sb, bad, "45 号三项走查——状态列「内容超界」黄警告与正常行同高（浅/深）、双击预览窗带超界标注与信息条；作业摘要日志是文本，逐字段核对在 V492三项定位.txt。");
    }

    /// <summary>检查更新结论弹窗（规范 5.11.1）：发现新版/已是最新/清单无法识别/超时/网络失败五种文案各出一张，dark 时深色。</summary>
    internal static int UpdateNoticeRenders(bool dark)
    {
        var sb = new StringBuilder();
        int bad = 0;
        var tag = dark ? "深色" : "浅色";
        try
        {
            // Theme comes from the flag and language is fixed to Chinese for every case.
            App.ApplyTheme(dark ? AppTheme.Dark : AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // The found version is compared against this test assembly's version.
            var cur = typeof(WpfTests).Assembly.GetName().Version;
            var cases = new[]
            {
                Tuple.Create("发现新版", UpdateChecker.Result.Found(new UpdateChecker.Entry { Version = "9.9.9", Date = "2026-09-23", Notes = "自检样例更新说明", Url = UpdateChecker.ApiBase + "/d/9.9.9.zip", Active = true })),
                Tuple.Create("已是最新", UpdateChecker.Result.UpToDate()),
                Tuple.Create("清单无法识别", UpdateChecker.Result.UpToDateUnrecognized("(自检)")),
                Tuple.Create("超时", UpdateChecker.Result.Failed(UpdateChecker.FailKind.Timeout, "自检")),
                Tuple.Create("网络失败", UpdateChecker.Result.Failed(UpdateChecker.FailKind.Network, "自检")),
            };
            // One card per case. Each is assembled by hand, with title, wrapped body and a
            // right-aligned OK button in theme brushes, to match the notice dialog.
            foreach (var c in cases)
            {
                var body = AboutPage.NoticeFor(c.Item2, cur);
                var card = new StackPanel { Margin = new Thickness(20) };
                card.Children.Add(new TextBlock { Text = AboutPage.NoticeTitle, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush });
                card.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14), Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush });
                card.Children.Add(new Button { Content = Res("s.Ok"), MinWidth = 88, Height = 30, HorizontalAlignment = HorizontalAlignment.Right, Style = Application.Current.TryFindResource("BtnPrimary") as Style });
                var box = new Border { Background = Application.Current.TryFindResource("CardBgBrush") as Brush, Margin = new Thickness(16), Child = card };
                // Fails a case when the body is empty or the body or title begins with "s.", which
                // marks an unresolved key.
                bool textOk = body.Length > 0 && !body.StartsWith("s.") && !AboutPage.NoticeTitle.StartsWith("s.");
                if (!textOk) bad |= 1;
                // Line breaks are shown as ⏎ so each case stays on one report line.
                sb.AppendLine($"— {c.Item1}：\"{body.Replace("\n", "⏎")}\"{(textOk ? "" : "（失败：文案未解析）")} " + SnapFlat(HostFlat(box, 460), $"检查更新弹窗-{c.Item1}-{tag}.png", 144));
            }
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); bad |= 1; }
        // Only the theme is reset; the language was already set to Chinese at the start.
        App.ApplyTheme(AppTheme.Light);
        // The log name carries the theme tag, so the light and dark runs write separate reports.
        return RenderVerdict($"检查更新弹窗渲染自检-{tag}.txt", sb, bad, "检查更新三种结论各用各的文案（48 号：失败再分超时/网络两类、清单无法识别对用户仍是「已是最新」口径），" + tag + "主题各一张。");
    }
}
