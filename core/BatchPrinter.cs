/*
 * Prints a batch of jobs one at a time. Run walks the list, and RunOne resolves each job's
 * effective options, converts Office files to a temporary PDF and then hands the pages to
 * PrintSheets. PrintSheets groups the page sequence into sheets and attaches QueryPageSettings and
 * PrintPage handlers that share a counter; these call SheetLandscape and DrawSheet for each sheet
 * in turn. The draw callback that RunOne passes in renders either the image or a pdfium bitmap.
 * NewDocument has to configure the printer before PrintSheets runs, because copy handling reads
 * the duplex mode it set. The stop flag is checked only between jobs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace BatchPrintCN;

/// <summary>
/// 打印引擎：逐个作业解析生效参数 →（Office 先经转换子进程出 PDF）→ pdfium 逐页渲染 → System.Drawing.Printing 出纸。
/// 单个作业的任何失败（打印机不存在、文件不在、转换失败）只记为失败，不抛出 Run。
/// </summary>
public partial class BatchPrinter
{
    /// <summary>
    /// Matched as a case-insensitive substring of the chosen printer name; a match sends the output
    /// to a PDF file instead of paper.
    /// </summary>
    const string PdfPrinterName = "Microsoft Print to PDF";
    /// <summary>渲染精度：按落纸尺寸折算到这个 DPI，N 合 1 的小格不白渲大图。</summary>
    const float TargetDpi = 300f;

    readonly string _printer;
    readonly PrintOptions _global;
    readonly Action<string> _log;
    readonly Action<PrintProgress> _progress;
    readonly Func<string, string> _askPassword;
    /// <summary>
    /// Written by RequestStop on any thread and read by Run before each job; volatile keeps the
    /// loop from reusing a cached value.
    /// </summary>
    volatile bool _stop;

    /// <param name="progress">阶段回报（可空）。</param>
    /// <param name="askPassword">加密 PDF 的密码询问：参数为文件名，返回密码；null 或空即放弃该文件（可空）。</param>
    public BatchPrinter(string printerName, PrintOptions opt, Action<string> log,
                        Action<PrintProgress> progress = null, Func<string, string> askPassword = null)
    {
        _printer = printerName;
        _global = opt;
        _log = log;
        _progress = progress;
        _askPassword = askPassword;
    }

    /// <summary>请求停下：当前作业打完后不再开始新作业，余下的进 PrintRunResult.Remaining。可从任意线程调用。</summary>
    public void RequestStop() { _stop = true; }

    public PrintRunResult Run(IEnumerable<PrintJob> jobs)
    {
        // Materialised once, so the banner counts and the Remaining slice refer to the same list
        // even when the source is lazy.
        var list = jobs.ToList();
        var result = new PrintRunResult();
        for (int i = 0; i < list.Count; i++)
        {
            if (_stop)
            {
                // Holds the jobs from index i onward, which were never started; e.g. stopping
                // after 3 of 10 jobs puts jobs 4–10 (7 items) into Remaining.
                result.Remaining.AddRange(list.Skip(i));
                Log("已停止：剩余 " + result.Remaining.Count + " 个文件未打印");
                break;
            }
            // RunOne catches every exception itself, so a bad job only increments Fail and the
            // loop moves on.
            if (RunOne(list[i], i + 1, list.Count)) result.Ok++; else result.Fail++;
        }
        return result;
    }

    bool RunOne(PrintJob job, int index, int count)
    {
        // 生效参数：有逐文件覆盖时是一份新副本，全局那份绝不改动。
        PrintOptions opt = EffectiveOptions.Resolve(_global, job.Override);
        // custom only decides whether the banner names the paper; the options come from Resolve
        // either way.
        bool custom = job.Override != null && job.Override.HasAny;
        // 横幅先于任何打印机/文件检查：失败的作业也留下它按哪套参数打。
        Log("正在打印 (" + index + "/" + count + ") " + job.Name + "："
            + (custom ? "自定义参数 · 纸张 " + opt.PaperDisplayName + " · " : "") + opt.Summary());
        // The resolved count is floored at 1, so a zero or negative count still prints one copy.
        int copies = Math.Max(1, EffectiveOptions.Copies(job.Override, job.Copies));
        int pages = 0;
        // Declared outside the try so the failure summary can report the engine and finally can
        // delete the converted file.
        string engine = null, tempPdf = null;
        try
        {
            // Checked before NewDocument, so a missing file fails the job before the printer is
            // touched.
            if (string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
                throw new FileNotFoundException("文件不存在：" + job.FilePath);
            using PrintDocument pd = NewDocument(opt, job);
            int sheets;
            if (job.Kind == DocKind.Image)
            {
                using Image img = Image.FromFile(job.FilePath);
                pages = 1;
                Report(PrintStage.Printing, job, pages);
                // 图片尺寸取自身 DPI：不缩放时按原尺寸落纸。
                float dpiX = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f;
                float dpiY = img.VerticalResolution > 0 ? img.VerticalResolution : 96f;
                var size = new SizeF(img.Width / dpiX * 100f, img.Height / dpiY * 100f);
                // An image is a single page with index 0, one per sheet; the draw callback ignores
                // the index.
                sheets = PrintSheets(pd, opt, copies, new[] { 0 }, 1, _ => size,
                    (g, _, pts, attrs) => g.DrawImage(img, pts, new RectangleF(0, 0, img.Width, img.Height), GraphicsUnit.Pixel, attrs));
            }
            else
            {
                TimeSpan elapsed = TimeSpan.Zero;
                // Only Office kinds are converted; for PDFs, engine stays null and elapsed stays
                // zero.
                if (job.Kind != DocKind.Pdf) tempPdf = OfficeComPrinter.ConvertToPdf(job, "auto", out engine, out elapsed);
                using PdfiumFile doc = OpenPdf(tempPdf ?? job.FilePath, job.Name);
                pages = doc.PageCount;
                if (tempPdf != null)
                {
                    // The conversion line quotes the size of page 1 only and is skipped when the
                    // PDF has no pages.
                    if (pages > 0) Log(JobLog.Conversion(engine, elapsed, pages, doc.GetPageSizePt(0)));
                    // 转换后体检（出界扫描 + 源文档版面），结果挂在作业上供状态列使用，警告进日志。
                    job.Diag = new PrintDiagnostics
                    {
                        Overflow = PageOverflowScanner.Scan(tempPdf),
                        Pages = pages,
                        SourceLayout = SourceLayoutProbe.Probe(job.FilePath, job.Kind),
                    };
                    foreach (string warning in JobLog.OverflowWarnings(job.Diag.Overflow)) Log(warning);
                    string layout = JobLog.SourceLayoutWarning(job.Diag.SourceLayout);
                    if (layout != null) Log(layout);
                    Report(PrintStage.EngineWorking, job, pages);
                }
                // PageSequence applies the page range, override and options to the page count; an
                // empty result fails the job instead of sending a blank document.
                int[] seq = PrintPlan.PageSequence(pages, job.PageRange, job.Override, opt).ToArray();
                if (seq.Length == 0) throw new InvalidOperationException("没有可打印的页");
                Report(PrintStage.Printing, job, pages);
                // Booklet sheets always hold two pages; otherwise the sheet holds the
                // pages-per-sheet value, at least 1. The size callback turns points into
                // hundredths of an inch; e.g. a 595 pt A4 width becomes about 826.
                sheets = PrintSheets(pd, opt, copies, seq, opt.Booklet ? 2 : Math.Max(1, opt.PagesPerSheet),
                    i => { SizeF pt = doc.GetPageSizePt(i); return new SizeF(pt.Width / 72f * 100f, pt.Height / 72f * 100f); },
                    (g, i, pts, attrs) =>
                    {
                        // 按落纸宽度折算渲染 DPI，限制在 72–600 之间。
                        float w = (float)Math.Sqrt(Math.Pow(pts[1].X - pts[0].X, 2) + Math.Pow(pts[1].Y - pts[0].Y, 2));
                        // w is the length of the target's top edge in hundredths of an inch. E.g.
                        // a 595 pt page (8.26 in) drawn 4.13 in wide gets 300 × 4.13 / 8.26 = 150
                        // DPI.
                        float dpi = Math.Clamp(TargetDpi * (w / 100f) / (doc.GetPageSizePt(i).Width / 72f), 72f, 600f);
                        using Bitmap bmp = doc.RenderPage(i, dpi);
                        g.DrawImage(bmp, pts, new RectangleF(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel, attrs);
                    });
            }
            // sheets is the per-copy count returned by PrintSheets; when printing to a file, the
            // output path is appended.
            Log(JobLog.Summary(job, opt, engine, pages, copies, _printer, "成功（" + sheets + " 面/份"
                + (pd.PrinterSettings.PrintToFile ? "，输出 " + pd.PrinterSettings.PrintFileName : "") + "）"));
            Report(PrintStage.Done, job, pages);
            return true;
        }
        catch (Exception ex)
        {
            Log(JobLog.Summary(job, opt, engine, pages, copies, _printer, "失败：" + ex.Message));
            // Invoked directly instead of through Report so the Failed stage can carry the
            // exception message as its reason.
            _progress?.Invoke(new PrintProgress { Stage = PrintStage.Failed, FileName = job.Name, Pages = pages, Reason = ex.Message });
            return false;
        }
        finally { if (tempPdf != null) try { File.Delete(tempPdf); } catch { } }
    }

    /// <summary>按生效参数建打印文档：打印机、纸张、纸盒、双面、颜色；虚拟 PDF 打印机落到输出目录。</summary>
    PrintDocument NewDocument(PrintOptions opt, PrintJob job)
    {
        // StandardPrintController prints without the status dialog. OriginAtMargins false puts the
        // Graphics origin at the printable area's corner, which DrawSheet expects.
        var pd = new PrintDocument { DocumentName = job.Name, PrintController = new StandardPrintController(), OriginAtMargins = false };
        try
        {
            pd.PrinterSettings.PrinterName = _printer;
            // IsValid is false when the name matches no installed printer, so the job fails before
            // any page is set up.
            if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("打印机不存在或不可用：" + _printer);
            // 与自检同法按名称包含判断：改名/本地化后仍含此名的虚拟打印机（如远程会话重定向的）同样落到文件。
            if (_printer != null && _printer.IndexOf(PdfPrinterName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // An empty output directory in the options falls back to the app's Printout
                // folder.
                string dir = string.IsNullOrEmpty(opt.PrintoutDirectory) ? AppPaths.PrintoutDir : opt.PrintoutDirectory;
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, Path.GetFileNameWithoutExtension(job.FilePath) + ".pdf");
                // An existing file with the same base name is removed first, so the newest job's
                // output replaces it.
                if (File.Exists(file)) File.Delete(file);
                pd.PrinterSettings.PrintToFile = true;
                pd.PrinterSettings.PrintFileName = file;
            }
            PageSettings ps = pd.DefaultPageSettings;
            // Zero margins, because DrawSheet places every page from VisibleClipBounds itself.
            ps.Margins = new Margins(0, 0, 0, 0);
            // Matches by PaperKind first, skipping that step for Custom, then falls back to the
            // display name compared case-insensitively.
            PaperSize paper = pd.PrinterSettings.PaperSizes.Cast<PaperSize>()
                .FirstOrDefault(p => opt.Paper != PaperKind.Custom && p.Kind == opt.Paper)
                ?? pd.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => string.Equals(p.PaperName, opt.PaperDisplayName, StringComparison.OrdinalIgnoreCase));
            if (paper != null) ps.PaperSize = paper;
            else Log("打印机没有纸张「" + opt.PaperDisplayName + "」，按驱动默认纸张");
            if (!string.IsNullOrEmpty(opt.PaperSourceName))
            {
                // 纸盒名不在这台打印机上：静默回到默认纸盒（只记一行日志）。
                PaperSource src = pd.PrinterSettings.PaperSources.Cast<PaperSource>().FirstOrDefault(s => s.SourceName == opt.PaperSourceName);
                if (src != null) ps.PaperSource = src;
                else Log("纸盒「" + opt.PaperSourceName + "」不在本打印机上，改用默认纸盒");
            }
            // 小册子按短边翻面；其余随设置。
            Duplex duplex = opt.Booklet || opt.Duplex == DuplexMode.DuplexShortEdge ? Duplex.Horizontal
                : opt.Duplex == DuplexMode.DuplexLongEdge ? Duplex.Vertical : Duplex.Simplex;
            // Duplex is left unset when the printer cannot do it; PrintSheets later reads this
            // value to decide on blank padding.
            if (duplex != Duplex.Simplex && !pd.PrinterSettings.CanDuplex) Log("打印机不支持双面，按单面打印");
            else pd.PrinterSettings.Duplex = duplex;
            // Every mode other than BlackWhite requests colour; the grey output itself comes from
            // the colour matrix in PrintSheets.
            ps.Color = opt.Color != ColorMode.BlackWhite;
            return pd;
        }
        catch { pd.Dispose(); throw; }
    }

    /// <summary>
    /// 把页序排成一面面纸（每面 perSheet 页）送打印机，返回一份的面数。
    /// sizeOf 给页尺寸（1/100 英寸）；draw 把第 i 页画到目标平行四边形（左上、右上、左下三点）。
    /// </summary>
    int PrintSheets(PrintDocument pd, PrintOptions opt, int copies, int[] seq, int perSheet,
                    Func<int, SizeF> sizeOf, Action<Graphics, int, PointF[], ImageAttributes> draw)
    {
        var sheets = new List<int[]>();
        // Chunks the sequence, so the last sheet may be short; e.g. 7 pages at 4-up give sheets of
        // 4 and 3 pages.
        for (int i = 0; i < seq.Length; i += perSheet) sheets.Add(seq.Skip(i).Take(perSheet).ToArray());
        // Taken before any copies are appended, so the return value counts a single copy.
        int perCopy = sheets.Count;
        // 驱动能出的份数交给驱动（逐份），否则按份重复；双面时奇数面之间补一张空白面，下一份从正面开始。
        int maxCopies = pd.PrinterSettings.MaximumCopies;
        if (copies <= maxCopies) { pd.PrinterSettings.Copies = (short)copies; pd.PrinterSettings.Collate = true; }
        else
        {
            var one = sheets.ToList();
            // Pads only when the count is odd; e.g. 3 duplex sheets in 3 copies become 3 + blank +
            // 3 + blank + 3 = 11 sheets, so every copy starts on a front side.
            bool pad = pd.PrinterSettings.Duplex != Duplex.Simplex && one.Count % 2 == 1;
            for (int c = 1; c < copies; c++)
            {
                // The blank sheet is an empty array, so DrawSheet draws nothing on it.
                if (pad) sheets.Add(Array.Empty<int>());
                sheets.AddRange(one);
            }
        }
        ImageAttributes attrs = null;
        if (opt.Color == ColorMode.BlackWhite)
        {
            attrs = new ImageAttributes();
            // Gives every output channel the same weighted sum of red, green and blue, which turns
            // colour into grey; alpha passes through unchanged.
            attrs.SetColorMatrix(new ColorMatrix(new[]
            {
                new[] { .299f, .299f, .299f, 0, 0 }, new[] { .587f, .587f, .587f, 0, 0 },
                new[] { .114f, .114f, .114f, 0, 0 }, new[] { 0f, 0, 0, 1, 0 }, new[] { 0f, 0, 0, 0, 1 },
            }));
        }
        // Shared by both handlers. QueryPageSettings reads the sheet about to print and PrintPage
        // advances the counter, so this order of events keeps orientation and content in step.
        int next = 0;
        pd.QueryPageSettings += (_, e) =>
        {
            if (next < sheets.Count) e.PageSettings.Landscape = SheetLandscape(opt, sheets[next], perSheet, sizeOf);
        };
        pd.PrintPage += (_, e) =>
        {
            DrawSheet(e.Graphics, sheets[next], perSheet, opt, sizeOf, draw, attrs);
            next++;
            // Printing ends once every sheet has been drawn, including padding and repeated
            // copies.
            e.HasMorePages = next < sheets.Count;
        };
        try { pd.Print(); }
        finally { attrs?.Dispose(); }
        return perCopy;
    }

    /// <summary>N 合 1 的格子（列 × 行，按纸宽的一边排列数多者）。</summary>
    static (int cols, int rows) Grid(int n, bool wide)
    {
        // a is the count along the wider side; e.g. n = 6 gives a = 3 and b = 2, so a wide area
        // gets 3 columns × 2 rows and a tall one 2 × 3. Unlisted n use the ceiling of the square
        // root, e.g. 5 gives 3 × 2.
        int a = n switch { 1 => 1, 2 => 2, 4 => 2, 6 => 3, 9 => 3, 16 => 4, _ => (int)Math.Ceiling(Math.Sqrt(n)) };
        int b = (int)Math.Ceiling(n / (double)a);
        return wide ? (a, b) : (b, a);
    }

    /// <summary>纸面方向：小册子横向；显式纵/横照办；自动时随首页方向，2 合 1/6 合 1 这类长格子再转 90°。</summary>
    static bool SheetLandscape(PrintOptions opt, int[] sheet, int perSheet, Func<int, SizeF> sizeOf)
    {
        if (opt.Booklet) return true;
        if (opt.Orientation == OrientationMode.Portrait) return false;
        if (opt.Orientation == OrientationMode.Landscape) return true;
        // An empty padding sheet yields an empty size, so it counts as a tall page.
        int first = sheet.FirstOrDefault(i => i >= 0);
        SizeF s = sheet.Length > 0 ? sizeOf(first) : SizeF.Empty;
        bool pageWide = s.Width > s.Height;
        var (a, b) = Grid(perSheet, true);
        // Elongated grids flip the page's own orientation, so two portrait pages 2-up (2 × 1) sit
        // side by side on a landscape sheet; square grids such as 4-up keep the page's
        // orientation.
        return a != b ? !pageWide : pageWide;
    }

    void DrawSheet(Graphics g, int[] sheet, int perSheet, PrintOptions opt, Func<int, SizeF> sizeOf,
                   Action<Graphics, int, PointF[], ImageAttributes> draw, ImageAttributes attrs)
    {
        // 可打印区（1/100 英寸，原点在可打印区左上）。
        RectangleF area = g.VisibleClipBounds;
        // Columns follow the printable area's real shape, after the orientation for this sheet was
        // applied.
        var (cols, rows) = Grid(perSheet, area.Width > area.Height);
        float cw = area.Width / cols, ch = area.Height / rows;
        for (int k = 0; k < sheet.Length; k++)
        {
            int page = sheet[k];
            if (page < 0) continue;   // 小册子补的空白页
            // Cells fill row by row; e.g. with 2 columns, k = 3 lands in column 1 of row 1.
            var cell = new RectangleF(area.X + k % cols * cw, area.Y + k / cols * ch, cw, ch);
            SizeF size = sizeOf(page);
            // fit is the largest uniform scale that keeps the whole page inside its cell.
            float fit = Math.Min(cell.Width / size.Width, cell.Height / size.Height);
            // 多页合一面时每页总是缩进自己的格子。
            float scale = perSheet > 1 ? fit : opt.EffectiveScale switch
            {
                ScaleMode.None => 1f,
                ScaleMode.Custom => opt.ScalePercent / 100f,
                ScaleMode.Shrink => Math.Min(1f, fit),
                ScaleMode.Stretch => cell.Width / size.Width,
                _ => fit,
            };
            float w = size.Width * scale, h = size.Height * scale;
            // Pages taller than the cell (Stretch, None or a large Custom scale) are top-aligned
            // so their top stays visible; horizontal overflow stays centred.
            float x = cell.X + (cell.Width - w) / 2, y = h > cell.Height ? cell.Y : cell.Y + (cell.Height - h) / 2;
            // The clip keeps each page inside its own cell, so an oversized page never spills into
            // its neighbours.
            g.SetClip(cell);
            draw(g, page, new[] { new PointF(x, y), new PointF(x + w, y), new PointF(x, y + h) }, attrs);
            g.ResetClip();
        }
    }

    PdfiumFile OpenPdf(string path, string name)
    {
        try { return PdfiumFile.Open(path); }
        catch (PdfPasswordRequiredException) when (_askPassword != null)
        {
            string pwd = _askPassword(name);
            if (string.IsNullOrEmpty(pwd)) throw;
            return PdfiumFile.Open(path, pwd);
        }
    }

    void Report(PrintStage stage, PrintJob job, int pages) =>
        _progress?.Invoke(new PrintProgress { Stage = stage, FileName = job.Name, Pages = pages });

    void Log(string line)
    {
        // Errors from the log sink are swallowed so logging can never fail a print job.
        try { _log?.Invoke(line); } catch { }
    }
}
