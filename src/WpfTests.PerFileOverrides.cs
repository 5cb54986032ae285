/*
 * Self-checks for the batch printing program, each returning a result string that starts with a
 * pass, fail or skip label. They never throw, because every exception is turned into a failure
 * message. The toolbar check lays out the history page offscreen and reads the named controls'
 * measured sizes, using FindTextBlock to reach the export button's text. The resolve matrix feeds
 * PrintOptions and PerFileOverride combinations through the resolver and the language helpers.
 * Check gathers the labels of failed conditions into one list, which is joined into the final
 * message. The virtual-print checks build sample files in a GUID temp folder, print them with
 * BatchPrinter, and judge the output PDFs by page size (OutputFirstPageSize, Near) or rendered ink
 * width (InkWidthPt).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// 历史页工具栏一次离屏布局自证：工具栏控件的 `ActualHeight` 全部等于统一高度 30
    /// （不能是各自内容自适应值）；导出按钮文字节点的 `ActualHeight ≤ FontSize × 1.6`，且上下、左右留白相差不超过 1.2；
    /// 档位最宽项实测宽度 `≤ ComboBox.ActualWidth - 34`（与 .xaml 里 `DropDownWidthMargin = 34` 配对）。
    /// </summary>
    private static string HistoryToolbarCheck()
    {
        try
        {
            // The page is laid out without a window at a fixed 1600x700. Measure, Arrange and
            // UpdateLayout must run in that order, or ActualWidth and ActualHeight stay zero and
            // every check below fails.
            var p = new HistoryPage();
            p.Measure(new System.Windows.Size(1600, 700));
            p.Arrange(new System.Windows.Rect(0, 0, 1600, 700));
            p.UpdateLayout();
            // `as` gives null for a missing name or a control of another type, and the combined
            // null check below catches both cases.
            var btnExport = p.FindName("BtnExport") as System.Windows.Controls.Button;
            var btnRefresh = p.FindName("BtnRefresh") as System.Windows.Controls.Button;
            var limitBox = p.FindName("LimitBox") as System.Windows.Controls.ComboBox;
            var searchBox = p.FindName("SearchBox") as System.Windows.Controls.TextBox;
            var filterRange = p.FindName("FilterRange") as System.Windows.Controls.ComboBox;
            if (btnExport == null || btnRefresh == null || limitBox == null || searchBox == null || filterRange == null)
                return "失败：工具栏控件缺失";

            // Each of the five controls must fall within 0.6 of 30. For example, 29.5 passes and
            // 29.3 fails.
            const double H = 30;
            bool sameHeight =
                Math.Abs(btnExport.ActualHeight - H) < 0.6 &&
                Math.Abs(btnRefresh.ActualHeight - H) < 0.6 &&
                Math.Abs(limitBox.ActualHeight - H) < 0.6 &&
                Math.Abs(searchBox.ActualHeight - H) < 0.6 &&
                Math.Abs(filterRange.ActualHeight - H) < 0.6;

            // 导出按钮：取文字节点，排除"自适应变矮/折行"；上下、左右留白相差 1.2 以内视作居中。
            var tb = FindTextBlock(btnExport);
            // FindTextBlock returns the first TextBlock found depth-first, so only that one node
            // is judged if the button template holds several.
            if (tb == null) return "失败：导出按钮无文字节点";
            // Measuring with unbounded space gives the text its unconstrained size, but the checks
            // below read ActualHeight and ActualWidth, which come from the page layout.
            tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // With FontSize 12 the limit is 12 × 1.6 + 0.5 = 19.7, so one line passes and two
            // wrapped lines fail.
            bool noWrap = tb.ActualHeight <= tb.FontSize * 1.6 + 0.5;
            // The text's top-left corner is converted into button coordinates. For example, a
            // 30-high button with text at Y 7 and height 16 leaves 7 above and 7 below, so it
            // counts as centred.
            var pos = tb.TransformToAncestor(btnExport).Transform(new System.Windows.Point(0, 0));
            double top = pos.Y, bottom = btnExport.ActualHeight - (pos.Y + tb.ActualHeight);
            double left = pos.X, right = btnExport.ActualWidth - (pos.X + tb.ActualWidth);
            bool centered = Math.Abs(top - bottom) <= 1.2 && Math.Abs(left - right) <= 1.2;

            // 档位可用宽度 = ComboBox.ActualWidth - DropDownWidthMargin(=34，与 .xaml 配对)
            double avail = limitBox.ActualWidth - 34;
            double maxItemWidth = 0;
            string maxItemText = "";
            // Each entry is measured by a fresh TextBlock at the ComboBox font size. Non-string
            // items measure as empty text, so they never become the widest.
            foreach (var it in limitBox.Items)
            {
                var t = new System.Windows.Controls.TextBlock
                {
                    Text = it as string ?? "",
                    FontSize = limitBox.FontSize,
                };
                t.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // The strict comparison keeps the first of several equally wide entries as the one
                // named in the message.
                if (t.DesiredSize.Width > maxItemWidth) { maxItemWidth = t.DesiredSize.Width; maxItemText = it as string ?? ""; }
            }
            bool fitNoWrap = maxItemWidth <= avail;

            // All measurements are taken first, then the checks are reported in a fixed order:
            // height, wrap, centring, width. Only the first failing check is returned.
            if (!sameHeight)
                return "失败：工具栏控件高度未统一（导出 " + btnExport.ActualHeight
                    + " / 刷新 " + btnRefresh.ActualHeight + " / 档位 " + limitBox.ActualHeight
                    + " / 搜索 " + searchBox.ActualHeight + "）";
            if (!noWrap)
                return "失败：导出按钮文字折行（高 " + tb.ActualHeight + "）";
            if (!centered)
                return "失败：导出按钮文字未居中（上 " + top.ToString("0.0")
                    + " 下 " + bottom.ToString("0.0") + " 左 " + left.ToString("0.0")
                    + " 右 " + right.ToString("0.0") + "）";
            if (!fitNoWrap)
                return "失败：档位项折行（最宽「" + maxItemText + "」" + maxItemWidth.ToString("0.0")
                    + " > 可用 " + avail.ToString("0.0") + "）";
            return "通过（高度统一 30 / 导出文字居中 上 " + top.ToString("0.0")
                + " 下 " + bottom.ToString("0.0") + " / 最宽档位 " + maxItemWidth.ToString("0.0")
                + " ≤ 可用 " + avail.ToString("0.0") + "）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// Walks the visual tree in pre-order, descending into each child before moving to its sibling.
    /// Returns null for a null root or when no TextBlock exists. A button's children appear only
    /// after its template is applied, which the layout pass above ensures.
    /// </summary>
    private static System.Windows.Controls.TextBlock? FindTextBlock(System.Windows.DependencyObject root)
    {
        if (root == null) return null;
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.TextBlock tb) return tb;
            var deep = FindTextBlock(child);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>
    /// Adds the label only when the condition is false, so the list ends up holding the failed
    /// checks in the order they ran.
    /// </summary>
    private static void Check(List<string> bad, string name, bool ok)
    {
        if (!ok) bad.Add(name);
    }

    /// <summary>系统里的虚拟打印机：只用来把结果落成 PDF，全程不往实体打印机送纸。</summary>
    private static string? VirtualPrinter()
        => PrinterSettings.InstalledPrinters.Cast<string>()
            .FirstOrDefault(p => p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>读输出目录里某源文件的打印产物首页尺寸（pt）。</summary>
    private static SizeF OutputFirstPageSize(string dir, string sourceName)
    {
        // The output name is the source's base name with a .pdf extension, e.g. "a-letter.pdf"
        // becomes out/a-letter.pdf. A missing file returns SizeF.Empty, which Near rejects because
        // it needs a positive width.
        var outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(sourceName) + ".pdf");
        if (!File.Exists(outPath)) return SizeF.Empty;
        // The document is disposed as soon as page 0's size has been read.
        using var doc = PdfiumFile.Open(outPath);
        return doc.GetPageSizePt(0);
    }

    /// <summary>尺寸是否接近 w×h。pt 单位，20pt 容差足以区分 A4(842 高)/Letter(792 高)/A5。</summary>
    private static bool Near(SizeF size, double w, double h)
        => size.Width > 0 && Math.Abs(size.Width - w) <= 20 && Math.Abs(size.Height - h) <= 20;

    /// <summary>
    /// 逐文件覆盖解析矩阵。离屏只测解析层：
    /// 空覆盖→全局原实例、单字段→只换那一项其余取全局、全字段（含 Paper+Name 成对）、纸盒空串/null 不算覆盖、
    /// 份数/页码各自的"跟随"语义；再用不存在的打印机名证明批量任务的逐文件日志走了同一条解析路径。
    /// </summary>
    private static string PerFileOverrideResolveMatrix()
    {
        try
        {
            // Fixed baseline for every case below; the "global instance unchanged" check compares
            // against exactly these values.
            var global = new PrintOptions
            {
                Duplex = DuplexMode.LongEdge, Color = ColorMode.Auto,
                Orientation = OrientationMode.Auto, Paper = PaperKind.A4, PaperDisplayName = "A4",
                FitToPage = true, Scale = ScaleMode.Fit, ScalePercent = 100, PagesPerSheet = 1,
                Booklet = false, PageParity = PageParityMode.All, PaperSourceName = null,
            };
            var bad = new List<string>();

            // ---- 空覆盖：返回全局同一实例，后续所有字段不变 ----
            if (!ReferenceEquals(EffectiveOptions.Resolve(global, null), global)) bad.Add("null 覆盖未返回全局实例");
            if (!ReferenceEquals(EffectiveOptions.Resolve(global, new PerFileOverride()), global)) bad.Add("空覆盖未返回全局实例");
            if (new PerFileOverride().HasAny) bad.Add("空覆盖 HasAny 为真");

            // ---- 单字段：只换那一项，其余取全局 ----
            Check(bad, "双面", EffectiveOptions.Resolve(global,
                new PerFileOverride { Duplex = DuplexMode.ShortEdge }).Duplex == DuplexMode.ShortEdge);
            Check(bad, "色彩", EffectiveOptions.Resolve(global,
                new PerFileOverride { Color = ColorMode.Gray }).Color == ColorMode.Gray);
            var rPaper = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" };
            var pr = EffectiveOptions.Resolve(global, rPaper);
            Check(bad, "纸张", pr.Paper == PaperKind.Letter && pr.PaperDisplayName == "Letter");
            var rScale = new PerFileOverride { Scale = ScaleMode.None };
            // Scale None must also turn FitToPage off in the result even though the global has it
            // on, so EffectiveScale is checked rather than Scale.
            var sr = EffectiveOptions.Resolve(global, rScale);
            Check(bad, "缩放模式", sr.EffectiveScale == ScaleMode.None && !sr.FitToPage);
            Check(bad, "缩放百分比", EffectiveOptions.Resolve(global,
                new PerFileOverride { ScalePercent = 150 }).ScalePercent == 150);
            Check(bad, "每页版数", EffectiveOptions.Resolve(global,
                new PerFileOverride { PagesPerSheet = 4 }).PagesPerSheet == 4);
            Check(bad, "小册子", EffectiveOptions.Resolve(global,
                new PerFileOverride { Booklet = true }).Booklet);
            Check(bad, "奇偶页", EffectiveOptions.Resolve(global,
                new PerFileOverride { PageParity = PageParityMode.EvenOnly }).PageParity == PageParityMode.EvenOnly);
            // ---- 纸盒双态。空串/null = 未覆盖；真名 = 覆盖 ----
            var rEmptySrc = new PerFileOverride { PaperSourceOverride = "" };
            // An empty tray string must count as no override in three ways: HasAny is false,
            // Resolve returns the global instance, and CustomFields is empty. Passing k => k
            // returns the raw keys.
            Check(bad, "B-3 空串纸盒不算覆盖", !rEmptySrc.HasAny && ReferenceEquals(EffectiveOptions.Resolve(global, rEmptySrc), global)
                && rEmptySrc.CustomFields(k => k).Count == 0);
            Check(bad, "B-3 null 纸盒不算覆盖", !new PerFileOverride { PaperSourceOverride = null }.HasAny);
            Check(bad, "纸盒→指定", EffectiveOptions.Resolve(global,
                new PerFileOverride { PaperSourceOverride = "纸盒 2" }).PaperSourceName == "纸盒 2");
            // 未覆盖的字段仍取全局
            Check(bad, "方向不受覆盖影响", EffectiveOptions.Resolve(global,
                new PerFileOverride { Color = ColorMode.Gray }).Orientation == OrientationMode.Auto);

            // ---- 全字段覆盖（含 Paper+Name 成对）----
            var rAll = new PerFileOverride
            {
                Duplex = DuplexMode.Simplex, Color = ColorMode.Gray,
                Paper = PaperKind.A5, PaperDisplayName = "A5",
                Scale = ScaleMode.Custom, ScalePercent = 80,
                PagesPerSheet = 2, Booklet = false, PageParity = PageParityMode.OddOnly,
                PaperSourceOverride = "手动进纸", Copies = 3, PageRange = "1-2",
            };
            // Copies and PageRange are set here but are checked through Copies and RangeText
            // further down, not on the resolved options.
            var r = EffectiveOptions.Resolve(global, rAll);
            Check(bad, "全字段覆盖", r.Duplex == DuplexMode.Simplex && r.Color == ColorMode.Gray
                && r.Paper == PaperKind.A5 && r.PaperDisplayName == "A5"
                && r.EffectiveScale == ScaleMode.Custom && r.ScalePercent == 80
                && r.PagesPerSheet == 2 && r.PageParity == PageParityMode.OddOnly
                && r.PaperSourceName == "手动进纸");
            // Proves that Resolve wrote nothing back into the global options while building the
            // result.
            Check(bad, "全局实例未被改", global.Duplex == DuplexMode.LongEdge && global.Color == ColorMode.Auto
                && global.Paper == PaperKind.A4 && global.PaperDisplayName == "A4"
                && global.Scale == ScaleMode.Fit && global.ScalePercent == 100
                && global.PagesPerSheet == 1 && global.PageParity == PageParityMode.All
                && global.PaperSourceName == null);

            // ---- 份数/页码：整理参数框的合并语义 ----
            Check(bad, "份数覆盖", EffectiveOptions.Copies(rAll, 2) == 3);
            // Copies falls back to the passed default: rAll gives 3, while null or an empty
            // override gives 2.
            Check(bad, "份数跟随", EffectiveOptions.Copies(null, 2) == 2 && EffectiveOptions.Copies(new PerFileOverride(), 2) == 2);
            // An override range "1-2" replaces the global "5"; an empty override keeps "5".
            Check(bad, "页码覆盖", EffectiveOptions.RangeText(rAll, "5") == "1-2");
            Check(bad, "页码跟随", EffectiveOptions.RangeText(new PerFileOverride(), "5") == "5");

            // ---- 自定义字段只列出被覆盖的项 ----
            var fields = new PerFileOverride
            {
                Duplex = DuplexMode.Simplex, PagesPerSheet = 2,
            }.CustomFields(k => k);
            // Only the two fields that were set are listed, in the order Duplex then
            // PagesPerSheet, and with these exact key texts.
            Check(bad, "自定义字段清单", fields.Count == 2 && fields[0] == "s.PsDuplex" && fields[1] == "s.PsPagesPerSheet");

            // ---- 语言决议：无设置按系统语言码，有保存值优先 ----
            Check(bad, "修整8 无设置+zh-CN→中文", SettingsService.ResolveEffective(null, "zh") == AppLanguage.ZhCN);
            Check(bad, "修整8 无设置+en-US→英文", SettingsService.ResolveEffective(null, "en") == AppLanguage.EnUS);
            Check(bad, "修整8 无设置+de→英文", SettingsService.ResolveEffective(null, "de") == AppLanguage.EnUS);
            // Culture matching ignores case, and a null code falls back to English.
            Check(bad, "修整8 zh 大小写兼容", SettingsService.FromCulture("ZH") == AppLanguage.ZhCN);
            Check(bad, "修整8 空语言码→英文", SettingsService.FromCulture(null) == AppLanguage.EnUS);
            // A saved language always wins over the culture code, in both directions.
            Check(bad, "修整8 有保存值优先", SettingsService.ResolveEffective(AppLanguage.EnUS, "zh") == AppLanguage.EnUS
                && SettingsService.ResolveEffective(AppLanguage.ZhCN, "en") == AppLanguage.ZhCN);
            // Null, whitespace and unrecognised codes all parse to null, so they are treated as no
            // saved setting.
            Check(bad, "修整8 已保存值解析", SettingsService.ParseSavedLanguage("zh") == AppLanguage.ZhCN
                && SettingsService.ParseSavedLanguage("en") == AppLanguage.EnUS
                && SettingsService.ParseSavedLanguage(null) == null
                && SettingsService.ParseSavedLanguage("  ") == null
                && SettingsService.ParseSavedLanguage("fr") == null);

            // ---- 逐文件生效设置横幅。离屏无打印机走失败分支，横幅与生效摘要不依赖成败 ----
            // 一份带覆盖、一份跟随全局，各跑一次。
            // 借一个必然不存在的打印机名，不会真的进纸。
            const string Fake = "__BatchPrintCN-A1-测试用不存在打印机__";
            // Collects every log line that the printer callback emits during the run.
            var lines = new List<string>();
            // The file is never created and the printer name does not exist, so the job takes the
            // failure branch. The banner is still expected in the log.
            var jOv = new PrintJob
            {
                FilePath = Path.Combine(Path.GetTempPath(), "A1-不存在.pdf"),
                Kind = DocKind.Pdf, Copies = 1,
                Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" },
            };
            // The two trailing nulls are passed unchanged to every BatchPrinter in this file.
            new BatchPrinter(Fake, global, line => lines.Add(line), null, null)
                .Run([jOv]);
            // Takes the first log line with the banner prefix. It must carry the custom-parameter
            // marker and the override's paper name.
            var banner = lines.FirstOrDefault(l => l.StartsWith("正在打印", StringComparison.Ordinal));
            Check(bad, "A-1 逐文件日志=生效摘要", banner != null
                && banner.Contains("自定义参数") && banner.Contains("Letter"));
            // The global options must still say A4 after a run that used a Letter override.
            Check(bad, "A-1 全局摘要未被逐文件污染", global.Paper == PaperKind.A4);
            var lines2 = new List<string>();
            // Same path but no Override, so its banner must not contain the custom-parameter
            // marker.
            var jR = new PrintJob { FilePath = jOv.FilePath, Kind = DocKind.Pdf, Copies = 1 };
            new BatchPrinter(Fake, global, line => lines2.Add(line), null, null)
                .Run([jR]);
            var banner2 = lines2.FirstOrDefault(l => l.StartsWith("正在打印", StringComparison.Ordinal));
            Check(bad, "A-1 跟随全局不留自定义痕迹", banner2 != null && !banner2.Contains("自定义参数"));

            // Every failed label is joined with " | " into one message.
            if (bad.Count > 0) return "失败：" + string.Join(" | ", bad);
            return "通过（解析矩阵 + B-3 纸盒两态 + 份数/页码合并 + 全局未被污染 + 修整8 语言三情形 + A-1 逐文件生效摘要）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// 逐文件纸张在打印路径真生效——**同一次运行**的两个文件，一个声明 Letter、一个跟随全局 A4。
    /// 验收指标是「声明 Letter 的那份出 Letter，跟随全局的那份出 A4」，任一不符即失败。
    /// 使用 Microsoft Print to PDF 虚拟打印机，未安装则跳过。
    /// </summary>
    private static string PerFilePaperVirtualPrint()
    {
        try
        {
            var printer = VirtualPrinter();
            // A missing virtual printer gives a skip result, not a failure.
            if (printer == null) return "跳过（未安装 Microsoft Print to PDF）";

            // A GUID in "N" format (32 hex digits) gives each run its own folder, with in and out
            // subfolders.
            var tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44-" + Guid.NewGuid().ToString("N"));
            var inDir = Path.Combine(tmp, "in"); var outDir = Path.Combine(tmp, "out");
            Directory.CreateDirectory(inDir); Directory.CreateDirectory(outDir);
            var src1 = Path.Combine(inDir, "a-letter.pdf");
            var src2 = Path.Combine(inDir, "b-a4.pdf");
            BuildSamplePdf(src1, 1); BuildSamplePdf(src2, 1);

            // Only the output directory is set, so each PDF lands where OutputFirstPageSize looks
            // for it by source base name.
            var opts = new PrintOptions { PrintoutDirectory = outDir };   // 只测纸张，其余取默认
            var j1 = new PrintJob { FilePath = src1, Kind = DocKind.Pdf, Copies = 1,
                Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" } };
            var j2 = new PrintJob { FilePath = src2, Kind = DocKind.Pdf, Copies = 1 };
            // Both jobs go through one Run, so the override and the global default are applied
            // side by side. The log is discarded and both jobs must succeed.
            var res = new BatchPrinter(printer, opts, _ => { }, null, null).Run([j1, j2]);
            if (res.Ok != 2) return "失败：两份未全部打印成功（Ok=" + res.Ok + "）";

            // Microsoft Print to PDF 产物尺寸即介质尺寸。
            var mine = OutputFirstPageSize(outDir, "a-letter.pdf");   // 应为 Letter 612x792
            var glob = OutputFirstPageSize(outDir, "b-a4.pdf");       // 应为 A4 595x842
            var bad = new List<string>();
            Check(bad, "A 文件出 Letter", Near(mine, 612, 792));
            Check(bad, "B 文件出 A4", Near(glob, 595, 842));

            // 图片缩放两档真机复核，墨迹宽度差须 >100pt。
            var png = Path.Combine(inDir, "sample.png");
            // 200 × 72 / 96 = 150, so the 200x100 px image is 150x75 pt at 96 dpi.
            BuildSamplePng(png, 200, 100);
            // Image failures join the same list, so one message reports both paper and scale
            // results.
            bad.AddRange(ImageScaleVirtualPrint(printer, inDir, Path.Combine(tmp, "img"), png));
            if (bad.Count > 0)
                return "失败：" + string.Join(" | ", bad)
                    + "（实测 A=" + mine.Width.ToString("0.#") + "x" + mine.Height.ToString("0.#")
                    + "pt，B=" + glob.Width.ToString("0.#") + "x" + glob.Height.ToString("0.#") + "pt）";
            return "通过（同一次运行：自定义 Letter 的文件出 " + mine.Width.ToString("0.#") + "x" + mine.Height.ToString("0.#")
                + "pt、跟随全局的出 " + glob.Width.ToString("0.#") + "x" + glob.Height.ToString("0.#")
                + "pt；B-4 图片缩放三档实测见同一份 txt）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// Copies the image under two names, prints one unscaled and one fitted to separate folders,
    /// and compares the rendered ink widths. Returns failure labels, with an empty list meaning
    /// pass. The diagnostic file is written in every case.
    /// </summary>
    private static List<string> ImageScaleVirtualPrint(string printer, string inDir, string workDir, string img)
    {
        var bad = new List<string>();
        var dirA = Path.Combine(workDir, "none"); var dirB = Path.Combine(workDir, "fit");
        Directory.CreateDirectory(dirA); Directory.CreateDirectory(dirB);
        // Distinct input names give distinct output names, none.pdf and fit.pdf. The true flag
        // overwrites any existing copy instead of throwing.
        CopyFile(img, Path.Combine(inDir, "none.png"));
        CopyFile(img, Path.Combine(inDir, "fit.png"));

        // Scale 缺省为 Fit —— 必须显式置 None，否则即便 FitToPage=false 也会被再次缩放。
        var optNone = new PrintOptions { PrintoutDirectory = dirA, Scale = ScaleMode.None, FitToPage = false };
        new BatchPrinter(printer, optNone, _ => { }, null, null).Run([new PrintJob
            { FilePath = Path.Combine(inDir, "none.png"), Kind = DocKind.Image, Copies = 1 }]);
        var optFit = new PrintOptions { PrintoutDirectory = dirB, Scale = ScaleMode.Fit, FitToPage = true };
        new BatchPrinter(printer, optFit, _ => { }, null, null).Run([new PrintJob
            { FilePath = Path.Combine(inDir, "fit.png"), Kind = DocKind.Image, Copies = 1 }]);

        // 墨迹宽度 = 非白列的跨度。200x100px@96dpi 原生 150x75pt；不缩放落原生、适合页面铺满页面。
        var wNone = InkWidthPt(dirA, "none.pdf");
        var wFit = InkWidthPt(dirB, "fit.pdf");
        // 容差 ±25pt：`Print to PDF` 整数取整与打印机可打印区会让宽度少个几 pt，
        // 不缩放时落在 150±25 以内即视为生效。
        Check(bad, "B-4 图片不缩放=原尺寸(150pt±25)", wNone > 0 && Math.Abs(wNone - 150) <= 25);
        Check(bad, "B-4 图片适合页面=铺满(>350pt)", wFit > 350);
        // Even if each width passes its own check, the fitted print must be more than 100 pt wider
        // than the unscaled one.
        Check(bad, "B-4 两档确有差异", wNone > 0 && wFit > 0 && wFit - wNone > 100);
        // Written whether or not the checks pass, so the measured widths can be read afterwards.
        WriteDiag("B-4图片缩放自检.txt",
            "图片 200x100px@96dpi（原生 150x75pt）\r\n"
            + "不缩放：墨迹宽 " + wNone.ToString("0.#") + "pt\r\n"
            + "适合页面：墨迹宽 " + wFit.ToString("0.#") + "pt\r\n");
        return bad;
    }

    private static void CopyFile(string src, string dst)
    {
        File.Copy(src, dst, true);
    }

    /// <summary>生成一张指定尺寸的纯黑 PNG，不依赖安装目录里现成的图。</summary>
    private static void BuildSamplePng(string file, int w, int h)
    {
        // The Graphics object is disposed before saving, and the bitmap after saving.
        using (var bmp = new System.Drawing.Bitmap(w, h))
        {
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.Black);
            // A 96 dpi setting fixes the image's physical size at 150x75 pt, the figure the scale
            // checks are built on.
            bmp.SetResolution(96f, 96f);
            bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    /// <summary>打印产物首页 72dpi 渲染后墨迹"最左→最右"的宽度（pt）；没有墨迹返回 0，文件不存在返回 -1。</summary>
    private static double InkWidthPt(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        if (!File.Exists(path)) return -1;
        using var doc = PdfiumFile.Open(path);
        // Rendering at 72 dpi makes one pixel equal one point, so a pixel span reads directly as a
        // width in pt.
        using var bmp = doc.RenderPage(0, 72f);
        int left = int.MaxValue, right = -1;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var c = bmp.GetPixel(x, y);
                // A pixel counts as ink unless all three channels are at least 200, so near-white
                // edge pixels are ignored.
                if (c.R >= 200 && c.G >= 200 && c.B >= 200) continue;   // 白底
                if (x < left) left = x;
                if (x > right) right = x;
            }
        // For example, ink in columns 10 to 159 gives 159 - 10 + 1 = 150. With no ink, right stays
        // -1 and the result is 0.
        return right < 0 ? 0 : right - left + 1;
    }

    private static void WriteDiag(string name, string text)
    {
        // The file is written next to the executable with a UTF-8 byte order mark, replacing any
        // earlier file of the same name.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, name), text, new UTF8Encoding(true)); }
        catch { /* 诊断落盘失败不阻断自测结论 */ }
    }
}
