/*
 * Runs WPF-layer self-checks: pure page-order arithmetic, real prints to the Microsoft Print to
 * PDF virtual printer with page-count checks, and rendering of windows and panels to PNG files
 * with pixel statistics. The string-returning smoke tests report 通过, 失败 or 跳过 text, and they turn
 * any exception into a 失败 message. The render entry points return 0 for success and OR together a
 * nonzero code from each check. BuildSamplePdf writes the PDF inputs for both print paths.
 * RenderTheme switches the app-wide theme and language before building each page, so its call
 * order decides what each PNG shows; it ends on Chinese and Light.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BatchPrintCN;

/// <summary>WPF 层自检。</summary>
public static partial class WpfTests
{
    /// <summary>页序自检：奇偶页序 + 小册子 + 9/16 版页数（纯计算，无打印机）。</summary>
    static string PageSequencePlanSmoke()
    {
        // Any exception thrown by PrintPlan becomes a 失败 message, so a crash is reported like a
        // wrong sequence.
        try
        {
            // 奇偶：5 页 奇数页 → 页序 0,2,4（第1,3,5页）
            var odd = PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.OddOnly });
            // With 5 pages the even-only sequence should be indices 1,3, which are pages 2 and 4.
            var even = PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.EvenOnly });
            bool parityOk = odd.SequenceEqual(new[] { 0, 2, 4 }) && even.SequenceEqual(new[] { 1, 3 });
            // 默认（无奇偶）必须回归现状 0..N-1
            bool defaultSeq = PrintPlan.PageSequence(5, null, null, new PrintOptions()).SequenceEqual(new[] { 0, 1, 2, 3, 4 });
            // 小册子：8 页 → 页序 7,0,1,6,3,4,5,2，输出 4 页
            var bookOpt = new PrintOptions { Booklet = true };
            // Read in pairs, the expected sequence gives the sheet sides in the pass message:
            // (7,0) is pages (8,1), then (1,6) is (2,7), and so on.
            var bookSeq = PrintPlan.PageSequence(8, null, null, bookOpt);
            // Both conditions must hold: the order of the 8 indices and an output count of 4,
            // which is two indices per output page.
            bool bookletOk = bookSeq.SequenceEqual(new[] { 7, 0, 1, 6, 3, 4, 5, 2 })
                             && PrintPlan.OutputPageCount(8, bookOpt) == 4;
            // 9/16 版输出页数：9 页 → 每版≤9 → 1 张；16 版 → 1 张
            bool pagesOk = PrintPlan.OutputPageCount(9, new PrintOptions { PagesPerSheet = 9 }) == 1
                        && PrintPlan.OutputPageCount(9, new PrintOptions { PagesPerSheet = 16 }) == 1;
            // The checks run in a fixed order and only the first failure is reported; the odd and
            // even sequences are included so a mismatch can be diagnosed.
            if (!parityOk) return "失败：奇偶页页序不符（奇=" + string.Join(",", odd) + " 偶=" + string.Join(",", even) + "）";
            if (!defaultSeq) return "失败：默认参数改变了现状页序";
            if (!bookletOk) return "失败：8 页小册子页序/输出页数不符（" + string.Join(",", bookSeq) + "）";
            if (!pagesOk) return "失败：9/16 版输出页数不符";
            return "通过（5页 奇→3/偶→2；8页小册子→4页且页序=(8,1)(2,7)(4,5)(6,3)；9页 9版/16版→1页；默认回归一致）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>回归：用虚拟打印机 Microsoft Print to PDF 把 奇数页 / 9、16 版 / 小册子
    /// 与 纸盒回退 几条路径真实打印一遍，校验输出 PDF 页数与期望一致（不依赖人工点「打印」）。</summary>
    static string LayoutOptionsVirtualPrintSmoke()
    {
        try
        {
            // A null printer name means the virtual printer is absent, so the test reports a skip
            // rather than a failure.
            var printer = VirtualPrinter();
            if (printer == null) return "跳过（未安装 Microsoft Print to PDF）";
            // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own temp root,
            // so repeated runs never read each other's output; nothing here deletes it.
            var root = Path.Combine(Path.GetTempPath(), "BatchPrintCNV43-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The three inputs have 5, 8 and 9 pages, sized so that each case below has a distinct
            // expected output count.
            var pdf5 = Path.Combine(root, "in5.pdf"); BuildSamplePdf(pdf5, 5);
            var pdf8 = Path.Combine(root, "in8.pdf"); BuildSamplePdf(pdf8, 8);
            var pdf9 = Path.Combine(root, "in9.pdf"); BuildSamplePdf(pdf9, 9);

            // 子用例1：仅奇数页（n=无版式）→ 真实打印 → 输出应为 3 页（验证页码过滤的真实打印侧）
            int oddPages = PrintSample(printer, root, "odd", new PrintOptions { PageParity = PageParityMode.OddOnly }, pdf5);
            // 子用例2：9 版（每张9页）→ 输出应为 1 页
            int p9 = PrintSample(printer, root, "n9", new PrintOptions { PagesPerSheet = 9 }, pdf9);
            // 子用例3：16 版 → 输出应为 1 页
            int p16 = PrintSample(printer, root, "n16", new PrintOptions { PagesPerSheet = 16 }, pdf9);
            // 子用例4：小册子 8 页 → 输出应为 4 页
            int p4 = PrintSample(printer, root, "booklet", new PrintOptions { Booklet = true }, pdf8);
            // 子用例5（回归门禁）：指定不存在纸盒 → 应静默回退默认纸盒继续打印（5 页）
            int p5 = PrintSample(printer, root, "tray", new PrintOptions { PaperSourceName = "不存在的纸盒" }, pdf5);

            // The expected counts are: odd pages of 5 gives 3; 9 pages at 9 or 16 per sheet gives
            // 1; an 8-page booklet gives 4; the unknown tray gives all 5. PrintSample's error
            // codes -1 and -2 can never equal these.
            bool ok = oddPages == 3 && p9 == 1 && p16 == 1 && p4 == 4 && p5 == 5;
            return (ok ? "通过" : "失败") + "（仅奇数→" + oddPages + "页/9版→" + p9 + "页/16版→" + p16 + "页/小册子→" + p4 + "页/纸盒回退→" + p5 + "页）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>把一个 PDF 用 BatchPrinter 真实打印到虚拟打印机，然后回载输出 PDF 取页数。</summary>
    static int PrintSample(string printer, string root, string caseName, PrintOptions opt, string pdfPath)
    {
        // Each case gets its own subdirectory because the output is named after the input; n9 and
        // n16 both print in9.pdf and would otherwise overwrite each other.
        var outDir = Path.Combine(root, caseName);
        Directory.CreateDirectory(outDir);
        // This mutates the caller's options object, which is why every call site passes a freshly
        // built PrintOptions.
        opt.PrintoutDirectory = outDir;
        var job = new PrintJob { FilePath = pdfPath, Kind = DocKind.Pdf, Copies = 1 };
        // The log callback discards messages; the batch holds exactly one job, so success means Ok
        // == 1.
        var r = new BatchPrinter(printer, opt, _ => { }).Run([job]);
        // -1 signals that the job did not print.
        if (r.Ok != 1) return -1;
        // The output is looked up as the input's base name plus .pdf inside outDir; -2 means the
        // file never appeared.
        var pdfOut = Path.Combine(outDir, Path.GetFileNameWithoutExtension(pdfPath) + ".pdf");
        if (!File.Exists(pdfOut)) return -2;
        // The using declaration keeps the output document open only until the page count has been
        // read at method exit.
        using var doc = PdfiumFile.Open(pdfOut);
        return doc.PageCount;
    }

    /// <summary>
    /// Prints a one-page sample straight through System.Drawing's PrintDocument, bypassing
    /// BatchPrinter. It then checks that the output PDF exists, has the source's page count and is
    /// roughly A4.
    /// </summary>
    static string VirtualPrintRegression()
    {
        try
        {
            var printer = VirtualPrinter();
            if (printer == null) return "跳过（未安装 Microsoft Print to PDF）";
            var root = Path.Combine(Path.GetTempPath(), "BatchPrintCNVpr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var sample = Path.Combine(root, "in.pdf");
            var outPdf = Path.Combine(root, "out.pdf");
            // The one-argument overload builds a single-page sample, so srcPages will be 1.
            BuildSamplePdf(sample);
            // The source stays open until the method returns because the PrintPage handler renders
            // from it during pd.Print().
            using var src = PdfiumFile.Open(sample);
            int srcPages = src.PageCount;
            // PrintToFile with PrintFileName sends the virtual printer's output to outPdf. Zero
            // margins let the bitmap fill the page, and the controller is set explicitly to
            // StandardPrintController.
            var pd = new System.Drawing.Printing.PrintDocument
            {
                PrinterSettings = { PrinterName = printer, PrintToFile = true, PrintFileName = outPdf, Copies = 1 },
                DefaultPageSettings = { Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0) },
                PrintController = new System.Drawing.Printing.StandardPrintController(),
            };
            // The flag ensures only one page is drawn even if the handler is invoked again.
            bool pageDone = false;
            pd.PrintPage += (_, e) =>
            {
                // 本地打印只有 1 页，多页 PDF 走 pdfium 逐页渲染的链路另验；这里只验能出 PDF 不崩
                if (pageDone) { e.HasMorePages = false; return; }
                pageDone = true;
                // Page 0 is rendered to a bitmap and stretched to the full page bounds; the bitmap
                // is disposed after drawing.
                using var bmp = src.RenderPage(0, 144);
                e.Graphics.DrawImage(bmp, e.PageBounds);
                e.HasMorePages = false;
            };
            pd.Print();
            // A zero-length file is treated the same as a missing one.
            if (!File.Exists(outPdf) || new FileInfo(outPdf).Length == 0) return "失败：输出 PDF 未生成";
            using var check = PdfiumFile.Open(outPdf);
            string detail = "输出 " + check.PageCount + " 页 / 期望 " + srcPages + " 页";
            if (check.PageCount != srcPages) return "失败：" + detail;
            // 页面尺寸校验（防虚拟打印机页面源异常）
            if (check.PageCount > 0)
            {
                // The size is in points; 595x842 matches the MediaBox written by BuildSamplePdf.
                var ps = check.GetPageSizePt(0);
                detail += "，页面 " + ps.Width.ToString("0") + "x" + ps.Height.ToString("0") + "pt（A4≈595x842）";
                // Each axis may deviate by up to 20 pt. For example, Letter (612x792) passes on
                // width (off by 17) but fails on height (off by 50).
                if (Math.Abs(ps.Width - 595) > 20 || Math.Abs(ps.Height - 842) > 20)
                    return "失败：页面尺寸异常 " + detail; // 虚拟打印机打出来不是 A4 → 标记风险
            }
            return "通过：" + detail;
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// Single-page shorthand; with one page the text carries no page number.
    /// </summary>
    static void BuildSamplePdf(string path) => BuildSamplePdf(path, 1);

    /// <summary>构造一个 pages 页的最小 A4 PDF，多页时每页带不同文字。</summary>
    static void BuildSamplePdf(string path, int pages)
    {
        // Object numbers are implied by list position (index + 1). That gives: 1 is the catalog, 2
        // is the page tree, page i is 3+2i, its content stream is 4+2i, and the font comes last at
        // 3+2·pages. For 2 pages that is pages 3 and 5, contents 4 and 6, and font 7.
        var objects = new List<string>();
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + i * 2) + " 0 R")) + "] /Count " + pages + " >>");
        // The font object is added after all pages, so its number has to be computed ahead of the
        // loop that references it.
        int fontObj = 3 + pages * 2;
        for (int i = 0; i < pages; i++)
        {
            var text = pages == 1 ? "BatchPrintCN WPF selftest" : "BatchPrintCN WPF selftest page " + (i + 1) + "/" + pages;
            var stream = "BT /F1 20 Tf 72 760 Td (" + text + ") Tj ET\n";
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 " + fontObj + " 0 R >> >> /Contents " + (4 + i * 2) + " 0 R >>");
            // /Length is the exact byte count of the stream body, including its trailing newline.
            objects.Add("<< /Length " + System.Text.Encoding.ASCII.GetByteCount(stream) + " >>\nstream\n" + stream + "endstream");
        }
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new System.Text.StringBuilder("%PDF-1.4\n");
        var offs = new List<long>();
        // Offsets are counted in bytes; ASCII is one byte per character, so the 9-byte header puts
        // object 1 at offset 9.
        long off = System.Text.Encoding.ASCII.GetByteCount(sb.ToString());
        for (int i = 0; i < objects.Count; i++)
        {
            offs.Add(off);
            // Each offset is recorded before its chunk is appended, so it points at the "N 0 obj"
            // line.
            var chunk = (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n";
            sb.Append(chunk);
            off += System.Text.Encoding.ASCII.GetByteCount(chunk);
        }
        long xref = off;
        // The xref covers objects 0..Count. Entry 0 is the free-list head with generation 65535,
        // and every entry is exactly 20 bytes, as the format requires.
        sb.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (var o in offs) sb.Append(o.ToString("0000000000") + " 00000 n \n");
        // startxref holds the byte offset of the xref keyword, which is the running offset after
        // the last object.
        sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        // Writing as ASCII keeps the file's bytes identical to the counts used for the offsets and
        // lengths.
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// Returns true only when el has a nonzero size and its laid-out box lies inside root, allowing
    /// 0.5 units of slack on the right and bottom. A null element or root gives false.
    /// </summary>
    static bool CheckInside(FrameworkElement root, FrameworkElement? el)
    {
        if (el == null || root == null) return false;
        try
        {
            // TransformToAncestor throws when el is not a visual descendant of root; the catch
            // then falls back to the size test alone.
            var p = el.TransformToAncestor(root).Transform(new Point(0, 0));
            return el.RenderSize.Width > 0 && el.RenderSize.Height > 0
                && p.X >= 0 && p.Y >= 0 && p.X + el.RenderSize.Width <= root.ActualWidth + 0.5 && p.Y + el.RenderSize.Height <= root.ActualHeight + 0.5;
        }
        catch { return el.RenderSize.Width > 0 && el.RenderSize.Height > 0; }
    }

    /// <summary>
    /// A constructor failure writes the named log and returns 1 before any rendering. Otherwise the
    /// panel result is ORed with the update-notice render, which the Mark label pairs with the
    /// light variant (false).
    /// </summary>
    public static int RenderDialog()
    {
        BeginGate("dialogtest");
        Mark("弹窗构造+渲染");
        PrintSettingsPanel panel;
        try { panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"); }
        catch (Exception ex) { return FailWith("弹窗自检.txt", ex); }
        int code = RenderElement("弹窗自检.txt", "设置对话框预览.png", panel, 1020, 690,
            new[] { "BtnOk", "BtnCancel", "Preview", "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate" });
        Mark("检查更新弹窗渲染(48号·浅色)");
        return code | UpdateNoticeRenders(false);
    }
    /// <summary>
    /// As with RenderDialog, a constructor failure is logged through FailWith and skips rendering;
    /// the trailing 150 and null are passed through to RenderWindow unchanged.
    /// </summary>
    public static int RenderMain()
    {
        BeginGate("formtest");
        Mark("主窗口构造+渲染");
        MainWindow win;
        try { win = new MainWindow(); }
        catch (Exception ex) { return FailWith("主窗口自检.txt", ex); }
        return RenderWindow("主窗口自检.txt", "主窗口预览.png", win, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" },
            150, null);
    }

    /// <summary>
    /// Always returns 1 so callers can OR it into their exit code. The log is UTF-8 with a BOM, and
    /// any write error is swallowed.
    /// </summary>
    static int FailWith(string logName, Exception ex)
    {
        try
        {
            // 失败日志写进 BaseDirectory，与其它自检日志放在一起
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, logName), "构造失败\n" + ex, new System.Text.UTF8Encoding(true));
        }
        catch { /* 写失败别再抛 */ }
        return 1;
    }

    /// <summary>
    /// Theme and language are app-wide, and each page picks them up when it is constructed. That is
    /// why every ApplyTheme or ApplyLanguage call comes before the matching new, and why the early
    /// returns restore the Light theme.
    /// </summary>
    public static int RenderTheme()
    {
        BeginGate("themetest");
        int code = 0;

        // 1) 两个主题的主窗口（验收重点：深/浅都要走查）
        App.ApplyTheme(AppTheme.Dark);
        MainWindow mainDark;
        try { mainDark = new MainWindow(); }
        catch (Exception ex) { code |= FailWith("深色主窗口自检.txt", ex); App.ApplyTheme(AppTheme.Light); return code | 1; }
        code |= RenderWindow("深色主窗口自检.txt", "深色主窗口预览.png", mainDark, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" },
            150, null);
        App.ApplyTheme(AppTheme.Light);
        MainWindow mainLight;
        try { mainLight = new MainWindow(); }
        catch (Exception ex) { code |= FailWith("浅色主窗口自检.txt", ex); App.ApplyTheme(AppTheme.Light); return code | 1; }
        code |= RenderWindow("浅色主窗口自检.txt", "浅色主窗口预览.png", mainLight, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" },
            150, null);
        Mark("主窗口深/浅两遍渲染");

        // 主窗口：行卡片 / Top 带 / Bottom Bar
        code |= PhaseCode("V4.4主列表", () => FileListRowParamsRender("主列表修整预览.png", "主列表修整自检.txt", AppLanguage.ZhCN));
        // Same check as the previous line, but in English, with separate PNG and log names so the
        // Chinese output is kept.
        code |= PhaseCode("V4.4主列表", () => FileListRowParamsRender("主列表修整预览-英文.png", "主列表修整英文自检.txt", AppLanguage.EnUS));
        code |= PhaseCode("V4.4修整渲染", () => RowParamsAndRangeWatermarkRender("V44修整渲染自检.txt"));
        code |= PhaseCode("V4.4二批渲染", () => MainListGridRender("V44修整渲染自检.txt"));
        code |= PhaseCode("V4.4三批渲染", () => ThemeColorsRender("V44三批渲染自检.txt"));
        code |= PhaseCode("V4.4四批渲染", () => StatusAndCopiesColumnsRender("V44四批渲染自检.txt"));
        code |= PhaseCode("V4.4五批渲染", () => ScrollbarPrintLockProgressRender("V44五批渲染自检.txt"));
        // 按钮字色 / 打印中可滚动 / 历史页状态列 / 全选视觉自检（PNG + 结构断言）
        code |= PhaseCode("V4.5渲染", () => ButtonColorScrollAndSelectAllRender("V45一批渲染自检.txt"));
        // New_UI 风格走查：侧栏四项 / 设置页 / 关于页（浅/深）
        code |= PhaseCode("V4.7渲染", () => SidebarSettingsAboutRender("V47渲染自检.txt"));
        // 改进版验收：关闭提示窗 / 设置页关闭行为三选 / 关于页反馈入口（浅/深）
        code |= PhaseCode("V4.9渲染", () => ClosePromptAndFeedbackRender("V49改进版渲染自检.txt"));
        // 打印范围反馈：打印页六行（浅/深）/ 英文页数列 / 气泡 / 无效标红 / 状态列黄警告
        code |= PhaseCode("40号范围渲染", () => RangeFeedbackRender("V49范围反馈渲染自检.txt"));
        // 设置页精简四块 / 关于页精简标题块与反馈提示行 / 托盘菜单文案（中英两态）
        code |= PhaseCode("41号第二批渲染", () => TrimmedSettingsAboutRender("V49b第二批渲染自检.txt"));
        // 状态列「内容超界」黄警告（浅/深）/ 预览窗超界标注与信息条
        code |= PhaseCode("45号三项渲染", () => OverflowStatusAndPreviewRender("V492三项渲染自检.txt"));
        // 预览交互：200% 缩放态（浅/深）/ 末页边界态
        code |= PhaseCode("46号预览交互渲染", () => PreviewZoomAndPagingRender("V492c预览交互渲染自检.txt"));

        // Resets the language after the phase checks, since some of them render in English.
        App.ApplyLanguage(AppLanguage.ZhCN);

        // 2) 次级页面（设置/关于/诊断/历史/规划/设置弹窗）
        App.ApplyTheme(AppTheme.Dark);
        // Built under the dark theme, so the unsuffixed 设置页 log and PNG show the dark variant.
        var setDark = new SettingsPage();
        code |= RenderControl("设置页自检.txt", "设置页预览.png", setDark, 900, 600);
        App.ApplyTheme(AppTheme.Light);
        var setLight = new SettingsPage();
        code |= RenderControl("设置页浅色自检.txt", "设置页浅色预览.png", setLight, 900, 600);

        // 关于页（新增截图）
        var about = new AboutPage();
        code |= RenderControl("关于页自检.txt", "关于页预览.png", about, 900, 600);

        // 诊断弹窗
        App.ApplyTheme(AppTheme.Light);
        var diag = new DiagnosticWindow("自检诊断测试\n版本: 3.0.0.0\n日志目录: " + FileLogger.LogDirectory + "\n最近日志: (自检无实际异常)");
        code |= RenderWindow("诊断弹窗自检.txt", "诊断弹窗预览.png", diag, 720, 560,
            new string[0], 150, null);

        App.ApplyTheme(AppTheme.Dark);
        var dialogDark = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
        code |= RenderElement("设置弹窗深色自检.txt", "设置弹窗预览-深色.png", dialogDark, 1020, 690,
            new[] { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate", "BtnOk", "BtnCancel", "Preview" });

        // 历史页浅/深：两张预览图都要交
        App.ApplyTheme(AppTheme.Light);
        code |= RenderControl("历史页浅色自检.txt", "历史页预览-浅色.png", new HistoryPage(), 1400, 620);
        App.ApplyTheme(AppTheme.Dark);
        code |= RenderControl("历史页深色自检.txt", "历史页预览-深色.png", new HistoryPage(), 1400, 620);

        // 任务规划窗：浅/深两态
        var plans = new List<TaskPlanGroup> { new() { Key = "k1", Header = "打印机 · 份数 1 · 双面-长边 / A4", Files = { "自检文档A.pdf", "自检文档B.docx" } } };
        App.ApplyTheme(AppTheme.Light);
        var planL = new TaskPlanPanel(plans, "2 个文件 → 1 个任务，请确认：", "双面-长边 / 自动 / 彩色 / A4 / 缩放到合适页面", "双面A4");
        code |= RenderElement("任务规划窗自检.txt", "任务规划窗预览-浅色.png", planL, 760, 560,
            new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });
        App.ApplyTheme(AppTheme.Dark);
        var planD = new TaskPlanPanel(plans, "2 files → 1 task", "Long-edge / Auto / Color / A4 / Fit", "DuplexA4");
        code |= RenderElement("任务规划窗深色自检.txt", "任务规划窗预览-深色.png", planD, 760, 560,
            new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });

        // 4) 中英自检
        App.ApplyLanguage(AppLanguage.EnUS);
        code |= RenderElement("设置弹窗英文自检.txt", "设置弹窗预览-英文.png", new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"), 1020, 690,
            new[] { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate", "BtnOk", "BtnCancel", "Preview" });
        code |= RenderElement("任务规划窗英文自检.txt", "任务规划窗预览-英文.png", new TaskPlanPanel(plans, "2 file(s) → 1 task(s), please confirm:", "LongEdge / Auto / Color / A4 / Fit to page", "DuplexA4"), 760, 560,
            new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });
        code |= RenderControl("历史页英文自检.txt", "历史页预览-英文.png", new HistoryPage(), 1400, 620);

        // Restores Chinese and Light so later code starts from the defaults.
        App.ApplyLanguage(AppLanguage.ZhCN);
        App.ApplyTheme(AppTheme.Light);

        // 3) 检查更新弹窗
        Mark("检查更新弹窗渲染(48号·深色)");
        // Passes true, the dark variant per the Mark label; Light is reapplied afterwards whatever
        // theme the call leaves behind.
        code |= UpdateNoticeRenders(true);
        App.ApplyTheme(AppTheme.Light);
        Mark("其余页面渲染(设置/关于/诊断/历史/规划/英文)");
        return code;
    }

    /// <summary>渲染一个**非 Window** 控件/面板为 PNG（设置页/关于页/历史等嵌在主窗的页面）。</summary>
    static int RenderControl(string logName, string pngName, FrameworkElement root, double width, double height)
    {
        // Both the log and the PNG go to the application base directory, next to the other
        // self-check outputs.
        var log = Path.Combine(AppContext.BaseDirectory, logName);
        var png = Path.Combine(AppContext.BaseDirectory, pngName);
        var msg = new System.Text.StringBuilder();
        try
        {
            // 页面背景层：与 Window 一致，防透明合成
            var bg = new System.Windows.Controls.Border { Background = System.Windows.Application.Current.TryFindResource("WindowBgBrush") as System.Windows.Media.Brush };
            // The wrapper Border supplies the window background brush and 16 units of padding;
            // root is then replaced with the Border so the capture includes the background.
            bg.Child = root;
            bg.Padding = new Thickness(16);
            bg.Measure(new Size(width, height));
            bg.Arrange(new Rect(0, 0, width, height));
            bg.UpdateLayout();
            root = bg;
            // If layout yields no actual size, the requested size is used. Dimensions are rounded
            // up to whole pixels, so 900.4 becomes 901.
            double cw = root.ActualWidth > 0 ? root.ActualWidth : width;
            double ch = root.ActualHeight > 0 ? root.ActualHeight : height;
            int bw = (int)Math.Ceiling(cw), bh = (int)Math.Ceiling(ch);
            // At 96 DPI one layout unit is one pixel. Pbgra32 stores the bytes as B, G, R, A,
            // which is why the stride is width × 4 and the channels are read in that order.
            var rtb = new RenderTargetBitmap(bw, bh, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = new FileStream(png, FileMode.Create, FileAccess.Write))
                encoder.Save(fs);
            msg.AppendLine("内容: " + cw + "x" + ch);
            long colTotal = 0, dark = 0, nonBg = 0; var colSet = new HashSet<int>();
            int stride = bw * 4; var pix = new byte[stride * bh];
            rtb.CopyPixels(pix, stride, 0);
            // Only every second column and row is sampled, which is a quarter of the pixels;
            // 900x600 gives 135,000 samples.
            for (int x = 0; x < bw; x += 2)
            for (int y = 0; y < bh; y += 2)
            {
                int idx = y * stride + x * 4;
                byte b = pix[idx], g = pix[idx + 1], r = pix[idx + 2], a = pix[idx + 3];
                // Near-transparent samples are skipped. The colour set keys on RGB packed into one
                // int.
                if (a < 10) continue;
                colSet.Add((r << 16) | (g << 8) | b);
                // "Non-white" means any channel is below 245.
                if (r < 245 || g < 245 || b < 245) nonBg++;
                // A pixel counts as coloured when any two channels differ by more than 12.
                // This count is only logged and does not affect the verdict.
                if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) colTotal++;
                // The dark count is, like the coloured count, only written to the log.
                if (r < 130 && g < 130 && b < 130) dark++;
            }
            var fi = new FileInfo(png);
            msg.AppendLine("PNG " + fi.Length + " 字节; 颜色 " + colSet.Count + " 种; 非白 " + nonBg + "; 彩色 " + colTotal + "; 深色 " + dark);
            // Passing needs more than 20 distinct colours, more than 1,200 non-white samples and a
            // PNG larger than 1,500 bytes.
            bool ok = colSet.Count > 20 && nonBg > 1200 && fi.Length > 1500;
            msg.AppendLine(ok ? "判定：通过" : "判定：失败");
            File.WriteAllText(log, msg.ToString(), new System.Text.UTF8Encoding(true));
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any failure in layout, rendering or saving is written to the log with the full
            // exception, and the method returns 1.
            msg.AppendLine("渲染失败");
            msg.AppendLine(ex.ToString());
            File.WriteAllText(log, msg.ToString(), new System.Text.UTF8Encoding(true));
            return 1;
        }
    }
}
