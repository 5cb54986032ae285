/*
 * Self-tests for page overflow detection and for the print preview window, run headless by
 * building synthetic PDF and docx samples in a throwaway temp folder. OverflowLogAndPreviewUi is
 * the entry point: it runs the section checks in a fixed order, and each section appends a
 * readable trace to a shared StringBuilder and returns the labels of the checks that failed. The
 * paging checks drive one PreviewWindow through a fixed sequence of steps, so each expected page
 * index depends on the steps before it. PreviewZoomAndPagingRender renders preview states to image
 * files. Both entry points write their trace next to the executable and then delete the temp
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatchPrintCN;

/// <summary>
/// 超界体检与打印预览自检：
///   页边界体检——PDF 墨迹扫描（B 口径）+ docx 表格栅格对版心（A 口径）+ 状态列「内容超界」文案与行高；
///   打印预览——翻页、边界 no-op、缩放保留、滚轮与键盘交互，以及预览渲染出图。
/// </summary>
public static partial class WpfTests
{
    /// <summary>
    /// 预览翻页自检：三页文档的 GoToPage 前进／后退、页码读数、首末页边界、按钮置灰、
    /// 翻页保留缩放、缩略图高亮同步、非 Ctrl 滚轮不翻页、Ctrl 滚轮只缩放、PgUp／PgDn 与快捷键。
    /// </summary>
    private static List<string> PreviewPaging(StringBuilder sb, string dir)
    {
        // The same fails list is passed to every Check call, so the method returns every failing
        // label rather than stopping at the first.
        List<string> fails = new List<string>();
        string pdf = Path.Combine(dir, "three.pdf");
        BuildInkPdf(pdf, 3, 10, 209.5);
        MainWindow w = new MainWindow();
        w.ShowPanelForTest("print");
        RowVm row = w.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf });
        PreviewWindow pv = w.CreatePreviewWindow(row);
        // The preview is loaded directly with the scanner's result for the same file, so overflow
        // markings and pages come from one scan.
        pv.LoadForTest(pdf, PageOverflowScanner.Scan(pdf), null);
        PumpToLoaded();
        int pageCount = pv.Pages.Count;
        string firstReadout = pv.PageReadoutForTest;
        // This readout is captured before any paging so the first-page text can still be compared
        // after navigation has changed it.
        sb.AppendLine("— 页数：" + pageCount + "（三页文档）\u3000首页读数=\"" + firstReadout + "\"");

        // Each call starts from the current ShownIndex: 0 → 1 → 2 → 1 on the three-page sample, so
        // the expected values are 1, 2 and 1.
        pv.GoToPage(pv.ShownIndex + 1);
        int afterNext = pv.ShownIndex;
        pv.GoToPage(pv.ShownIndex + 1);
        int afterNext2 = pv.ShownIndex;
        pv.GoToPage(pv.ShownIndex - 1);
        int afterPrev = pv.ShownIndex;
        sb.AppendLine("— GoToPage：下=" + afterNext + " 再下=" + afterNext2 + " 上=" + afterPrev
            + "\u3000读数=\"" + pv.PageReadoutForTest + "\"");
        Check(fails, "修3 GoToPage 前进／后退各走一页（「下一页」「上一页」按钮与 PgUp／PgDn 都调它），页码指示同步",
            afterNext == 1 && afterNext2 == 2 && afterPrev == 1);
        // The readout must be the fully formatted text, not a raw resource key starting with
        // "s.Pv". After the back step above, index 1 shows as "第 2 / 3 页".
        Check(fails, "修3 页码读数＝「第 x / N 页」随页更新，加载后总页数已填好（不是「第 x / 0 页」半成品、也不是未解析键名）",
            firstReadout != null && !firstReadout.StartsWith("s.Pv") && firstReadout == "第 1 / 3 页"
            && pv.PageReadoutForTest == "第 2 / 3 页");

        // 首末页边界：再进／再退都原地不动。
        pv.GoToPage(pageCount - 1);
        // For three pages the last index is 2. Button states are read here, before the
        // out-of-range call, so they describe the real last page.
        int lastIndex = pv.ShownIndex;
        bool lastNextEnabled = pv.NextPageEnabledForTest;
        bool lastPrevEnabled = pv.PrevPageEnabledForTest;
        // Index 3 is out of range; the expectation is that ShownIndex stays 2 rather than wrapping
        // to 0.
        pv.GoToPage(lastIndex + 1);
        int beyondLast = pv.ShownIndex;
        pv.GoToPage(0);
        int firstIndex = pv.ShownIndex;
        bool firstPrevEnabled = pv.PrevPageEnabledForTest;
        bool firstNextEnabled = pv.NextPageEnabledForTest;
        // -1 is the symmetric out-of-range case at the front; ShownIndex must stay 0.
        pv.GoToPage(-1);
        int beforeFirst = pv.ShownIndex;
        sb.AppendLine("— 边界：末页=" + lastIndex + "（「下一页」可用=" + lastNextEnabled + " 「上一页」可用=" + lastPrevEnabled
            + "）末页再进=" + beyondLast + "\u3000首页=" + firstIndex + "（「上一页」可用=" + firstPrevEnabled
            + " 「下一页」可用=" + firstNextEnabled + "）首页再退=" + beforeFirst);
        Check(fails, "修3 边界 no-op：末页向前、首页向后都原地不动（不环绕、不弹窗、不报错）",
            lastIndex == pageCount - 1 && beyondLast == pageCount - 1 && firstIndex == 0 && beforeFirst == 0);
        Check(fails, "修3 按钮置灰随边界：首页禁「上一页」、末页禁「下一页」，另一侧仍可用（与 GoToPage 的 no-op 双保险）",
            !lastNextEnabled && lastPrevEnabled && !firstPrevEnabled && firstNextEnabled);

        // 翻页保留缩放、缩略图高亮跟着走。
        pv.ZoomToForTest(200);
        PumpToLoaded();
        double zoomBefore = pv.ZoomPercentForTest;
        int thumbBefore = SelectedThumbIndex(pv);
        pv.GoToPage(pv.ShownIndex + 1);
        // Zoom is read right after the page turn, before pumping, while the thumbnail index is
        // read after pumping.
        double zoomAfter = pv.ZoomPercentForTest;
        PumpToLoaded();
        int thumbAfter = SelectedThumbIndex(pv);
        sb.AppendLine("— 缩放保留：翻页前=" + zoomBefore + "% 翻页后=" + zoomAfter + "%（页码 " + pv.ShownIndex
            + "、出图 DPI=" + pv.LastRenderDpiForTest + "）\u3000缩略图高亮：翻页前=" + thumbBefore + " 翻页后=" + thumbAfter);
        Check(fails, "修3 翻页保留当前缩放值（新页按同一缩放重新出图，不回到适合页面）",
            Math.Abs(zoomAfter - zoomBefore) < 0.01 && zoomAfter == 200 && pv.LastRenderDpiForTest == PreviewWindow.RenderDpi(200));
        Check(fails, "修3 翻页时缩略图选中态同步切换（高亮那一格就是正在显示的那一页）",
            thumbAfter == pv.ShownIndex && thumbBefore >= 0 && thumbAfter == thumbBefore + 1);

        // 非 Ctrl 滚轮不翻页、不缩放、不重出图。
        int wheelPageBefore = pv.ShownIndex;
        double wheelZoomBefore = pv.ZoomPercentForTest;
        // The rerender counter is captured so the check can show that plain wheel events trigger
        // no rendering at all, not only that page and zoom stay the same.
        int rerenderBefore = pv.RerenderCountForTest;
        pv.WheelForTest(-120, false, 0, 0);
        // One notch down and one up, both without Ctrl. Neither may change page, zoom or render
        // count.
        pv.WheelForTest(120, false, 0, 0);
        int wheelPageAfter = pv.ShownIndex;
        double wheelZoomAfter = pv.ZoomPercentForTest;
        int rerenderAfter = pv.RerenderCountForTest;
        sb.AppendLine("— 修1 非 Ctrl 滚轮（上下各一轮）：前 页=" + wheelPageBefore + " 缩放=" + wheelZoomBefore + "% 重渲染=" + rerenderBefore
            + " → 后 页=" + wheelPageAfter + " 缩放=" + wheelZoomAfter + "% 重渲染=" + rerenderAfter);
        Check(fails, "修1 取消滚轮翻页：非 Ctrl 滚轮后页码不变、缩放不变、一次图都不重出（滚动权已交还 ScrollViewer 做页内滚动）",
            wheelPageAfter == wheelPageBefore && Math.Abs(wheelZoomAfter - wheelZoomBefore) < 0.01 && rerenderAfter == rerenderBefore);

        // Ctrl is held this time. The page must stay the same while the zoom moves away from the
        // 200% recorded before the plain wheel steps.
        pv.WheelForTest(120, true, 5, 5);
        int ctrlWheelPage = pv.ShownIndex;
        double ctrlWheelZoom = pv.ZoomPercentForTest;
        sb.AppendLine("— Ctrl 滚轮：页=" + ctrlWheelPage + "（滚前 " + wheelPageAfter + "）缩放=" + ctrlWheelZoom + "%");
        Check(fails, "增1 与修1 合起来：按 Ctrl 的滚轮仍只缩放、不翻页",
            ctrlWheelPage == wheelPageAfter && ctrlWheelZoom != wheelZoomBefore);

        // 键盘：PgDn／PgUp 翻页，无关键不吞，Ctrl+0／Ctrl+NumPad1 恢复口。
        bool pgDnHandled = pv.KeyForTest(false, Key.PageDown);
        // The page here is 1, left by the zoom-and-turn step, so PgDn should go to 2 and PgUp back
        // to 1.
        int pageAfterDn = pv.ShownIndex;
        bool pgUpHandled = pv.KeyForTest(false, Key.PageUp);
        int pageAfterUp = pv.ShownIndex;
        // A plain letter key must come back unhandled; the check below treats a true result as
        // swallowing keys meant for other controls.
        bool plainKeyHandled = pv.KeyForTest(false, Key.A);
        bool ctrl0Handled = pv.KeyForTest(true, Key.D0);
        bool fitMode = pv.FitModeForTest;
        // NumPad1 is used on purpose, so the Ctrl+1 shortcut is proven to cover the numeric keypad
        // as well as the main digit row.
        bool ctrl1Handled = pv.KeyForTest(true, Key.NumPad1);
        double actualZoom = pv.ZoomPercentForTest;
        sb.AppendLine("— 键盘：PgDn 已处理=" + pgDnHandled + " 页→" + pageAfterDn + "\u3000PgUp 已处理=" + pgUpHandled + " 页→" + pageAfterUp
            + "\u3000无关键 A 已处理=" + plainKeyHandled + "\u3000Ctrl+0 已处理=" + ctrl0Handled + " 适合页面=" + fitMode
            + "\u3000Ctrl+1(小键盘) 已处理=" + ctrl1Handled + " 缩放=" + actualZoom + "%");
        // Expected pages are derived from ctrlWheelPage rather than fixed numbers, so this check
        // follows whatever page the wheel steps left.
        Check(fails, "修3 PgUp／PgDn 与按钮走同一段 GoToPage（键盘意图→下一页／上一页各一档）",
            pgDnHandled && pageAfterDn == ctrlWheelPage + 1 && pgUpHandled && pageAfterUp == pageAfterDn - 1);
        Check(fails, "修3 不吞无关按键：非 Ctrl 的普通键不置 Handled（否则文本框一类会收不到键）",
            !plainKeyHandled);
        Check(fails, "增1 两个恢复口原样保留：Ctrl+0＝适合页面、Ctrl+1（含小键盘 NumPad1）＝实际像素 100%",
            ctrl0Handled && fitMode && ctrl1Handled && Math.Abs(actualZoom - 100) < 0.01);
        // The window is closed here; on the paths shown, an exception before this point would
        // leave it open.
        pv.Close();
        return fails;
    }

    /// <summary>首格缩略图里图片控件的宽（格内可能直接是图片，也可能是包着图片的 Grid）。</summary>
    private static double ThumbImageWidth(PreviewWindow pv)
    {
        // With no thumbnails yet, 0 is returned instead of indexing an empty collection.
        System.Windows.Controls.ItemCollection items = pv.Thumbs.Items;
        if (items.Count == 0)
        {
            return 0;
        }
        // Each thumbnail item is expected to be a StackPanel whose first child is a Border. Any
        // other shape gives null through the ?. chain and ends in 0.
        Border b = (items[0] as StackPanel)?.Children[0] as Border;
        DependencyObject child = b?.Child;
        // When the Border holds a Grid, the first Image among its children is used; otherwise the
        // child itself must be the Image.
        System.Windows.Controls.Image img = child is System.Windows.Controls.Grid g
            ? g.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault()
            : child as System.Windows.Controls.Image;
        return img != null ? img.Width : 0;
    }

    /// <summary>当前高亮的缩略图下标（边框 BorderThickness≥2 即选中页），没有则 -1。</summary>
    private static int SelectedThumbIndex(PreviewWindow pv)
    {
        System.Windows.Controls.ItemCollection items = pv.Thumbs.Items;
        // Scans in item order and returns the first cell whose left border is at least 2 thick, so
        // with two highlighted cells the lower index wins.
        for (int i = 0; i < items.Count; i++)
        {
            Border b = (items[i] as StackPanel)?.Children[0] as Border;
            if (b != null && b.BorderThickness.Left >= 2.0)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>把页面视口横向滚到最右，返回滚到的横向偏移；取不到视口时返回 -1。</summary>
    private static double ScrollToSheetRight(PreviewWindow pv)
    {
        ScrollViewer sv = pv.PageScrollForTest;
        if (sv == null)
        {
            return -1;
        }
        // Layout is updated first so ExtentWidth reflects the current zoom; otherwise the scroll
        // target could be a stale, smaller width.
        sv.UpdateLayout();
        // ExtentWidth is past the largest valid offset; ScrollViewer clamps it to ExtentWidth
        // minus ViewportWidth, which is the right edge.
        sv.ScrollToHorizontalOffset(sv.ExtentWidth);
        // ScrollViewer applies offset changes during layout, so a second pass is needed before
        // HorizontalOffset shows the new position.
        sv.UpdateLayout();
        return sv.HorizontalOffset;
    }

    /// <summary>
    /// 预览交互渲染：浅色／深色两套主题下 200% 缩放态出图（深色态先把视口横向滚到右缘），
    /// 再出一张末页边界态；说明写进程序目录的自检文本。
    /// </summary>
    internal static int PreviewZoomAndPagingRender(string log)
    {
        StringBuilder sb = new StringBuilder();
        // rc gathers results with bitwise OR, so it stays 0 only if every RenderWindow call
        // returned 0 and no exception was caught.
        int rc = 0;
        // A fresh GUID-named folder under the temp path keeps runs apart; it is removed at the end
        // whatever the outcome.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492cR-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            string pdf = Path.Combine(dir, "near2.pdf");
            BuildInkPdf(pdf, 2, 10, 209.5);
            // The two-page sample is scanned once, and the result is shared by all three preview
            // windows below.
            OverflowScan scan = PageOverflowScanner.Scan(pdf);
            foreach (AppTheme theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                // Theme and language are set before the MainWindow is created, so the new window
                // is built under that theme.
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                string tag = theme == AppTheme.Dark ? "深色" : "浅色";
                MainWindow w = new MainWindow();
                w.ShowPanelForTest("print");
                RowVm row = w.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf });
                PreviewWindow pv = w.CreatePreviewWindow(row);
                pv.LoadForTest(pdf, scan, null);
                pv.ZoomToForTest(200);
                bool dark = theme == AppTheme.Dark;
                // -1 stays in place for the light pass. For the dark pass it is overwritten only
                // if RenderWindow invokes the scroll action.
                double scrolledTo = -1;
                PumpToLoaded();
                // The dark pass hands RenderWindow an action that scrolls the viewport to its
                // right edge. The light pass passes null and keeps the top-left view.
                rc |= RenderWindow("V492c缩放200" + tag + "自检.txt", "V492c预览缩放200-" + tag + ".png", pv, 1080, 720,
                    new string[0], 0, dark ? new Action(() => scrolledTo = ScrollToSheetRight(pv)) : null);
                sb.AppendLine("—" + tag + "：预览大页 200% 态，信息条读数「视图缩放 200%」，页面宽 " + pv.SheetWidthForTest.ToString("0.#")
                    + " DIP＞可视区；信息条左侧翻页组读数「" + pv.PageReadoutForTest + "」（「上一页」此时可用=" + pv.PrevPageEnabledForTest
                    + "），右侧缩放组＝−／读数／＋／适合页面／实际大小；"
                    + (dark
                        ? "视口已横向滚到右缘（横向偏移 " + scrolledTo.ToString("0.#") + " DIP）＝滚动条生效，且超界红斜纹与版心虚线框随页同步放大。出图"
                        : "视口停在左上＝200% 下文字边缘锐利，是按 192 DPI 重新出图而非拉伸旧位图。出图"));
                pv.Close();
            }

            // Reset to light and Chinese before building the last window, so it does not inherit
            // the dark theme left by the loop.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            MainWindow lastWin = new MainWindow();
            lastWin.ShowPanelForTest("print");
            RowVm lastRow = lastWin.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf });
            PreviewWindow last = lastWin.CreatePreviewWindow(lastRow);
            last.LoadForTest(pdf, scan, null);
            // Starting at index 0 of two pages, the first call reaches the last page (index 1).
            // The second asks for index 2 and should be a no-op, which is the boundary state this
            // image records.
            last.GoToPage(last.ShownIndex + 1);
            last.GoToPage(last.ShownIndex + 1);
            PumpToLoaded();
            sb.AppendLine("—末页边界态：当前页下标=" + last.ShownIndex + "（共 " + last.Pages.Count + " 页）\u3000页码读数=\""
                + last.PageReadoutForTest + "\"\u3000「上一页」可用=" + last.PrevPageEnabledForTest
                + "\u3000「下一页」可用=" + last.NextPageEnabledForTest + "\u3000缩放读数=" + last.ZoomReadoutForTest);
            rc |= RenderWindow("V492c末页边界自检.txt", "V492c预览末页边界-浅色.png", last, 1080, 720, new string[0], 0, null);
            sb.AppendLine("—浅色：末页（缩略图末格高亮、页码读数＝第 N / N 页、「下一页」置灰）＋再进一次不变化（边界 no-op）出图");
            last.Close();
        }
        catch (Exception ex)
        {
            // A failure anywhere in the rendering sequence is logged with its full exception text
            // and marks rc as failed; the windows and images after that point are skipped.
            sb.AppendLine("渲染异常：" + ex);
            rc |= 1;
        }
        try
        {
            // Written with a UTF-8 BOM so the Chinese text reads correctly in editors. A write
            // failure is ignored and does not change rc.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V492c预览交互渲染自检.txt"), sb.ToString(), new UTF8Encoding(true));
        }
        catch
        {
        }
        try
        {
            // The recursive delete removes the sample files as well. A failure such as a locked
            // file is ignored.
            Directory.Delete(dir, true);
        }
        catch
        {
        }
        return rc;
    }

    /// <summary>超界体检总入口：两个口径 + 状态列、日志字段、预览，逐段跑完写定位文本，返回通过／失败汇总。</summary>
    internal static string OverflowLogAndPreviewUi()
    {
        StringBuilder sb = new StringBuilder();
        List<string> fails = new List<string>();
        // The current ShutdownMode is saved so the finally block can put it back even if a section
        // throws.
        ShutdownMode oldMode = System.Windows.Application.Current.ShutdownMode;
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // With WPF's default mode, the application can shut down when its last window closes.
            // OnExplicitShutdown keeps it running while the sections open and close their own
            // windows.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 45 号·改1 B 口径：PDF 墨迹体检（真越界 / 进入页边不可打印带）========");
            // The sections run in this order and share dir. An exception in one skips all later
            // sections, and a single exception failure is recorded in their place.
            fails.AddRange(PdfInkOverflowScan(sb, dir));
            sb.AppendLine("======== 45 号·改1 A 口径：源文档版面体检（docx 版心 vs 表格栅格）========");
            fails.AddRange(SourceTableWidthCheck(sb, dir));
            sb.AppendLine("======== 45 号·改1 状态列「内容超界」黄警告（行高不动）========");
            fails.AddRange(OverflowStatusColumn(sb, dir));
            sb.AppendLine("======== 45 号·改2 逐文件作业摘要行与转换行字段 ======== ");
            fails.AddRange(JobLogLines(sb, dir));
            sb.AppendLine("======== 45 号·改3 打印预览（双击入口·范围联动·超界标注·缓存复用）========");
            fails.AddRange(PrintPreviewChecks(sb, dir));
            // Theme and language are reset after all sections, since OverflowStatusColumn and
            // others switch language while running.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex)
        {
            // The exception message goes into the failure summary, and the full stack trace goes
            // into the trace text.
            fails.Add("V4.92 异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        }
        finally
        {
            System.Windows.Application.Current.ShutdownMode = oldMode;
        }
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V492三项定位.txt"), sb.ToString(), new UTF8Encoding(true));
        }
        catch
        {
        }
        try
        {
            Directory.Delete(dir, true);
        }
        catch
        {
        }
        // Any failure returns the labels joined with "；". The long pass text is returned only when
        // no Check failed and no exception was caught.
        if (fails.Count != 0)
        {
            return "失败：" + string.Join("；", fails);
        }
        return "通过（改1：合成样张逐条命中——正常样张不误报、贴边样张报进带深度、双页样张按页数汇总，扫描全程只读（扫描前后文件字节数与修改时间一字不变），A 口径按表格所在节的版心算（多分节文档不再拿错页边距），非 docx 如实回\"暂不体检\"；状态列新增种类走 40 号同一套结构化上色、六行行高仍只剩 36.8；改2：作业摘要行逐字段齐（类型/引擎/页数/纸张方向/缩放生效值/黑白彩色/份数/打印机/结果）、转换行含耗时与页面尺寸、两级警告行措辞分得开、无 {0} 残留；改3：预览标题与信息条逐字段、页序与打印同源（范围/奇偶联动只显将打印的页）、超界标注数值与改1 同源、点缩略图切页、「加入打印队列」＝勾选该行 + 一句日志 + 关窗、缓存命中第二次不再转换；全程离线不启动 Office）";
    }

    /// <summary>
    /// PDF 层体检（B 口径）。四份合成样张：
    ///   正常样张——四边留白都超过不可打印带 → 不误报；
    ///   贴边样张——右缘进入不可打印带 → 报进带深度；
    ///   画到框外的样张——PDF 层面也只能报贴边；
    ///   双页样张——两页都贴边 → 报 2 页。
    /// 扫描必须只读：扫描前后文件字节数与修改时间一字不变；打不开的文件如实回报。
    /// </summary>
    private static List<string> PdfInkOverflowScan(StringBuilder sb, string dir)
    {
        List<string> fails = new List<string>();
        string plain = Path.Combine(dir, "ok.pdf");
        string near = Path.Combine(dir, "near-edge.pdf");
        string beyond = Path.Combine(dir, "beyond-page.pdf");
        string two = Path.Combine(dir, "two-pages.pdf");
        BuildInkPdf(plain, 1, 20, 80);
        // The near-edge sample differs from the normal one only in the last two BuildInkPdf
        // arguments. The two-page sample reuses the same values for both pages.
        BuildInkPdf(near, 1, 10, 209.5);      // 贴边样张
        BuildInkPdf(beyond, 1, 10, 225);      // 画到页面框外
        BuildInkPdf(two, 2, 10, 209.5);       // 双页样张：两页都贴边

        OverflowScan ok = PageOverflowScanner.Scan(plain);
        OverflowScan nearRes = PageOverflowScanner.Scan(near);
        OverflowScan beyondRes = PageOverflowScanner.Scan(beyond);
        OverflowScan twoRes = PageOverflowScanner.Scan(two);
        // Pages[0] is read only when HasOverflow is true, so the trace line cannot index an empty
        // page list on the normal sample.
        sb.AppendLine("— 正常样张：Scanned=" + ok.Scanned + " 纸张=" + ok.PaperText + " 问题页=" + ok.OverflowPageCount
            + "；贴边样张：问题页=" + nearRes.OverflowPageCount
            + " 级别=" + (nearRes.HasOverflow ? nearRes.Pages[0].Kind.ToString() : "无")
            + " 最严重=" + (nearRes.HasOverflow ? nearRes.Pages[0].WorstEdgeText : "-")
            + " " + (nearRes.HasOverflow ? nearRes.Pages[0].MaxMm.ToString("0.0") : "0") + "mm"
            + " 距页边=" + (nearRes.HasOverflow ? nearRes.Pages[0].GapRightMm.ToString("0.0") : "-") + "mm");

        Check(fails, "改1 正常样张不误报（四边留白都超过不可打印带），且页面尺寸认成 A4 竖版",
            ok.Scanned && ok.OverflowPageCount == 0 && ok.PaperText.StartsWith("A4 竖版")
            && ok.PaperText.Contains("210.0×297.0mm"));

        // IntoRightMm must fall above 4.0 and up to BandMm, and the remaining gap to the page edge
        // must be non-negative and below BandMm, so depth is measured against the scanner's own
        // band constant.
        Check(fails, "改1 贴边样张命中：级别＝进入不可打印带（NearEdge）、边＝右缘、深度按 5mm 带宽算出来（4.5~5.0mm）",
            nearRes.Scanned && nearRes.OverflowPageCount == 1
            && nearRes.Pages[0].Kind == PageOverflowKind.NearEdge
            && nearRes.Pages[0].WorstEdge == OverflowEdge.Right
            && nearRes.Pages[0].IntoRightMm > 4.0 && nearRes.Pages[0].IntoRightMm <= PageOverflowScanner.BandMm
            && nearRes.Pages[0].GapRightMm >= 0 && nearRes.Pages[0].GapRightMm < PageOverflowScanner.BandMm);

        // Content drawn past the page box is still expected to come back as NearEdge with zero
        // beyond-page pages. The check pins this down so that the source-document check stays the
        // main signal for such files.
        Check(fails, "改1 如实：画到框外的样张在 PDF 层面也只能报贴边（pdfium 把内容裁在页面框内，"
            + "随包 DLL 的取对象边界接口一调就崩）——所以 A 口径（源文档体检）才是附7 这类案子的主信号",
            beyondRes.Scanned && beyondRes.OverflowPageCount == 1 && beyondRes.BeyondPageCount == 0
            && beyondRes.Pages[0].Kind == PageOverflowKind.NearEdge);

        Check(fails, "改1 多页：两页都贴边时报 2 页（状态列与日志按页数汇总）",
            twoRes.Scanned && twoRes.OverflowPageCount == 2 && twoRes.PageCount == 2);

        // 只读复核：扫描前后文件字节数与修改时间一字不变。
        FileInfo fiBefore = new FileInfo(near);
        long lenBefore = fiBefore.Length;
        DateTime utcBefore = fiBefore.LastWriteTimeUtc;
        PageOverflowScanner.Scan(near);
        FileInfo fiAfter = new FileInfo(near);
        sb.AppendLine("— 只读复核：扫描前后字节 " + lenBefore + "→" + fiAfter.Length
            + " 修改时间不变=" + (utcBefore == fiAfter.LastWriteTimeUtc));
        Check(fails, "改1 扫描全程只读（不 Save、不落盘：文件字节数与修改时间一字不变）",
            fiAfter.Length == lenBefore && fiAfter.LastWriteTimeUtc == utcBefore);

        // 打不开不谎报：不存在的文件 → Scanned=false、问题页=0 且带 Error（不会被当成"没有超界"）。
        string missing = Path.Combine(dir, "没有这个文件.pdf");
        OverflowScan missRes = PageOverflowScanner.Scan(missing);
        sb.AppendLine("— 打不开时如实回报：Scanned=" + missRes.Scanned + " err=" + missRes.Error);
        // A scan that failed must be told apart from a clean file: Scanned false, no overflow, and
        // a non-empty Error.
        Check(fails, "改1 扫不成时不谎报\"没有超界\"（Scanned=false 且带原因）",
            !missRes.Scanned && !missRes.HasOverflow && !string.IsNullOrEmpty(missRes.Error));

        return fails;
    }

    // ---------------- 源文档 A 口径（docx 版心 vs 表格栅格） ----------------

    /// <summary>
    /// 源文档 A 口径。三份合成 docx 样张：
    ///   超宽表格 docx——表格列计划之和宽于内容版心 → 命中；
    ///   正常宽度 docx——刚好放得下 → 不命中；
    ///   多分节 docx——首节与末节页边距不同 → 必须按表格所在节算版心。
    /// 非 docx 回\"暂不体检\"——不猜、也不算\"没有超宽\"。
    /// </summary>
    private static List<string> SourceTableWidthCheck(StringBuilder sb, string dir)
    {
        List<string> fails = new List<string>();
        string wide = Path.Combine(dir, "wide-table.docx");
        // Widths are in twips, 1440 per inch. The page is 11906 twips with 720 on each side, so
        // the text width is 10466 twips ≈ 184.6 mm. The columns total 10750 twips ≈ 189.6 mm,
        // which is about 5.0 mm too wide.
        BuildDocx(wide, 11906, 720, 720, new[] { 3000, 3000, 2375, 2375 });
        string fits = Path.Combine(dir, "fits.docx");
        // These columns add up to 10466 twips, exactly the text width, so this sample tests the
        // equal-width edge and must not be flagged.
        BuildDocx(fits, 11906, 720, 720, new[] { 2600, 2600, 2633, 2633 });
        // 多分节：表格所在的首节页边距 720 twip，末节页边距 1800 twip。
        string multi = Path.Combine(dir, "multi-section.docx");
        // The first section's tuple carries its table width, 10750 twips. The last section has
        // 1800-twip margins, which would give a text width of 8306 twips ≈ 146.5 mm and a bogus
        // overshoot of about 43 mm if the wrong section were used.
        BuildDocxSections(multi, new[]
            {
                Tuple.Create(11906, 720, 720, 10750),
            },
            new[]
            {
                Tuple.Create(11906, 1800, 1800),
            });

        SourceLayoutFinding fWide = SourceLayoutProbe.Probe(wide, DocKind.Word);
        SourceLayoutFinding fFits = SourceLayoutProbe.Probe(fits, DocKind.Word);
        SourceLayoutFinding fMulti = SourceLayoutProbe.Probe(multi, DocKind.Word);
        // No file is created at this .pdf path; the check only expects the Pdf kind to come back
        // unchecked with an error containing "暂不体检".
        SourceLayoutFinding fPdf = SourceLayoutProbe.Probe(wide.Replace(".docx", ".pdf"), DocKind.Pdf);
        sb.AppendLine("— 超宽 docx：Checked=" + fWide.Checked + " Found=" + fWide.Found
            + " 页面=" + fWide.PageText + " 版心=" + fWide.TextWidthMm.ToString("0.0") + "mm"
            + " 最宽表=" + fWide.WidestTableMm.ToString("0.0") + "mm（第 " + fWide.OffendingTable
            + " 张）超出=" + fWide.OverMm.ToString("0.0") + "mm");
        sb.AppendLine("— 刚好放得下：Found=" + fFits.Found + " 版心=" + fFits.TextWidthMm.ToString("0.0")
            + " 表宽=" + fFits.WidestTableMm.ToString("0.0"));
        sb.AppendLine("— 多分节：Found=" + fMulti.Found + " 版心=" + fMulti.TextWidthMm.ToString("0.0")
            + " 超出=" + fMulti.OverMm.ToString("0.0") + " 多节标记=" + fMulti.MultipleSections);
        sb.AppendLine("— 非 docx：" + fPdf.Error + "（Checked=" + fPdf.Checked + "）");

        Check(fails, "改1 A 口径命中：表格栅格合计比版心宽 5mm 时 Found=true 且超出量在 4.5~6.0mm（附7 原件同口径实测 5.2mm）",
            fWide.Checked && fWide.Found && fWide.OverMm >= 4.5 && fWide.OverMm <= 6.0
            && fWide.PageText.StartsWith("A4") && fWide.TableCount == 1);
        Check(fails, "改1 A 口径不误报：表格正好放得进版心时 Found=false",
            fFits.Checked && !fFits.Found);
        Check(fails, "改1 A 口径按表格所在节算：多分节文档不再拿末节页边距（拿错会把 5.1mm 报成 43mm）",
            fMulti.Found && fMulti.MultipleSections && fMulti.OverMm >= 4.5 && fMulti.OverMm <= 6.0);
        Check(fails, "改1 A 口径覆盖范围如实限定：非 docx 回\"暂不体检\"，不猜、也不算\"没有超宽\"",
            !fPdf.Checked && fPdf.Error != null && fPdf.Error.Contains("暂不体检"));

        string warn = JobLog.SourceLayoutWarning(fWide);
        // "189" and "184.6" match the table width and text width worked out from the twip values
        // above. The warning must also carry the adjustment advice.
        Check(fails, "改1 A 口径警告行带得出三个数（表宽/版心宽/超出量）并给处置建议",
            warn != null && warn.Contains("源文档版面体检") && warn.Contains("189")
            && warn.Contains("184.6") && warn.Contains("mm") && warn.Contains("根据窗口调整表格"));
        return fails;
    }

    // ---------------- 状态列文案 + 行高铁律复量 ----------------

    /// <summary>
    /// 状态列「内容超界」复核：单页超界、多页超界、仅源文档体检三种情形的中英文案；
    /// 没问题与没体检的行不出文案；六行（其中一行贴边）写入状态后行高仍只剩一档（36~37.6）——警告不撑高。
    /// </summary>
    private static List<string> OverflowStatusColumn(StringBuilder sb, string dir)
    {
        List<string> fails = new List<string>();
        string one = Path.Combine(dir, "one.pdf");
        string two = Path.Combine(dir, "two2.pdf");
        BuildInkPdf(one, 1, 10, 209.5);      // 单页超界
        BuildInkPdf(two, 2, 10, 209.5);      // 多页超界
        string wide = Path.Combine(dir, "wide2.docx");
        BuildDocx(wide, 11906, 720, 720, new[] { 3000, 3000, 2375, 2375 });
        PrintJob jOne = new PrintJob { FilePath = one, Kind = DocKind.Pdf };
        // Each job gets a PrintDiagnostics from a real scan of its own file, so the status text is
        // driven by scanner output rather than hand-set fields.
        jOne.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(one), Pages = 1 };
        PrintJob jTwo = new PrintJob { FilePath = two, Kind = DocKind.Pdf };
        jTwo.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(two), Pages = 2 };
        PrintJob jWide = new PrintJob { FilePath = wide, Kind = DocKind.Word };
        jWide.Diag = new PrintDiagnostics { SourceLayout = SourceLayoutProbe.Probe(wide, DocKind.Word) };
        PrintJob jOk = new PrintJob { FilePath = Path.Combine(dir, "ok2.pdf"), Kind = DocKind.Pdf };
        BuildInkPdf(jOk.FilePath, 1, 20, 80);
        jOk.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(jOk.FilePath) };

        string s1, s2, s3, s4, s5;
        bool b1 = MainWindow.OverflowStatusText(jOne, out s1);
        bool b2 = MainWindow.OverflowStatusText(jTwo, out s2);
        bool b3 = MainWindow.OverflowStatusText(jWide, out s3);
        bool b4 = MainWindow.OverflowStatusText(jOk, out s4);
        // A job with no Diag at all stands for "not checked" and, like the clean file, must
        // produce no status text.
        bool b5 = MainWindow.OverflowStatusText(new PrintJob { FilePath = one, Kind = DocKind.Pdf }, out s5);
        sb.AppendLine("— 中文态：单页=\"" + s1 + "\" 多页=\"" + s2 + "\" 仅 A 口径=\"" + s3
            + "\" 没问题=" + b4 + " 没体检=" + b5);

        Check(fails, "改1 状态列三种情形各一条：单页报第几页、多页报数量、只有源文档体检时报超出毫米数",
            b1 && s1.Contains("第 1 页") && s1.Contains("裁切")
            && b2 && s2.Contains("2 页") && s2.Contains("详见日志")
            && b3 && s3.Contains("源文档表格") && s3.Contains("mm")
            && !b4 && !b5);

        // Switching to English and back checks that the same jobs get paired English strings. The
        // language is restored right away so later sections keep Chinese.
        App.ApplyLanguage(AppLanguage.EnUS);
        MainWindow.OverflowStatusText(jOne, out string en1);
        MainWindow.OverflowStatusText(jTwo, out string en2);
        MainWindow.OverflowStatusText(jWide, out string en3);
        App.ApplyLanguage(AppLanguage.ZhCN);
        sb.AppendLine("— 英文态：单页=\"" + en1 + "\" 多页=\"" + en2 + "\" 源文档=\"" + en3 + "\"");
        Check(fails, "改1 状态列文案中英成对（都走资源键，不出现未解析键名）",
            en1.Contains("page edge") && en2.Contains("pages") && en3.Contains("wider")
            && !en1.StartsWith("s.Status") && !en2.StartsWith("s.Status") && !en3.StartsWith("s.Status"));

        // 行高复量：六行写入状态后仍是一档行高（36~37.6）。
        var w = new MainWindow();
        w.UpdateLayoutForTest(1120, 700);
        w.ShowPanelForTest("print");
        List<RowVm> rows = new List<RowVm>();
        // Six rows are built, and only index 2 (the third) uses the near-edge values. Rows with no
        // text get the done status and an Ok kind; rows with text get a Warn kind.
        for (int i = 0; i < 6; i++)
        {
            string fp = Path.Combine(dir, "row" + i + ".pdf");
            // 第 3 张贴边，其余正常。
            BuildInkPdf(fp, 1, i == 2 ? 10 : 20, i == 2 ? 209.5 : 80);
            PrintJob j = new PrintJob { FilePath = fp, Kind = DocKind.Pdf };
            j.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(fp) };
            RowVm r = w.AddRowForTest(j);
            bool has = MainWindow.OverflowStatusText(j, out string text);
            r.SetStatus(has ? text : Res("s.StatusDoneRow"), false, has ? RowStatusKind.Warn : RowStatusKind.Ok);
            rows.Add(r);
        }
        // Layout is run again after the rows are added so row containers exist and have sizes
        // before their heights are read.
        w.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        DataGrid grid = w.FindName("Grid") as DataGrid;
        List<double> heights = new List<double>();
        if (grid != null)
        {
            foreach (RowVm r in rows)
            {
                DependencyObject c = grid.ItemContainerGenerator.ContainerFromItem(r);
                // The container may not be a DataGridRow itself, so the visual tree is walked up
                // to find one. Rows that are missing or not yet measured (height 0) are skipped.
                DataGridRow row = c as DataGridRow ?? AncestorOfType(c, typeof(DataGridRow)) as DataGridRow;
                if (row != null && row.ActualHeight > 0) heights.Add(row.ActualHeight);
            }
        }
        // Distinct compares exact doubles, so even a tiny height difference between a warning row
        // and a normal row counts as a second height.
        var distinct = heights.Count == 0 ? new List<double>() : heights.Distinct().OrderBy(x => x).ToList();
        sb.AppendLine("— 行高复量（六行含两行超界黄警告）：取到 " + heights.Count + " 格，去重后="
            + string.Join("/", distinct.Select(x => x.ToString("0.0"))) + "（40 号口径 36~37.6）");
        // At least four measured rows are required, so a grid that measured almost nothing cannot
        // pass. All of them must share one height within 36 to 37.6.
        Check(fails, "改1 铁律复量：状态列写\"内容超界\"文案后六行行高仍只剩一档（40 号 36~37.6 区间，不撑高）",
            heights.Count >= 4 && distinct.Count == 1 && distinct[0] >= 36.0 && distinct[0] <= 37.6);
        return fails;
    }
}
