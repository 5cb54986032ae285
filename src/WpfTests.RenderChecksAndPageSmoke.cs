/*
 * Renders a WPF panel or window offscreen to a PNG beside the executable, writes a UTF-8 log with
 * a BOM next to it, and returns 0 for pass or 1 for fail. RenderElement and RenderWindow share one
 * flow. Each lays out inside a Border painted with the WindowBgBrush resource and checks that each
 * named target lies wholly inside that host. It re-checks at a smaller size, then samples the
 * bitmap for enough coloured, dark and distinct pixels. The other methods build pages, windows and
 * panels directly, inspect or change their named controls, and return a string that starts with
 * "通过" on success or "失败：" with a reason. All of this needs a running Application, since the host
 * brush is looked up through Application.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BatchPrintCN;

/// <summary>
/// 内置渲染冒烟自测：把界面渲染成 PNG，
/// 并判定「核心控件是否都在可视树里」。用于在不截屏的环境下确认界面已交付。
/// </summary>
public static partial class WpfTests
{
    /// <summary>渲染内容面板并判定控件是否齐全。</summary>
    private static int RenderElement(string logName, string pngName, FrameworkElement content,
        double width, double height, string[] targets)
    {
        // Both files go under AppContext.BaseDirectory, and an earlier PNG or log with the same
        // name is overwritten.
        var logPath = Path.Combine(AppContext.BaseDirectory, logName);
        var pngPath = Path.Combine(AppContext.BaseDirectory, pngName);
        var log = new StringBuilder();
        try
        {
            // 宿主用主题底色铺底，再把待渲染的面板直接挂上去。
            var root = new Border { Background = (Brush)Application.Current.TryFindResource("WindowBgBrush") };
            // If content already has a parent, assigning it as Child throws; the outer catch then
            // logs the error and returns 1.
            root.Child = content;
            // 渲染以实排尺寸为准：一次排版可能不足以让复杂逻辑树排干净，先两次定形，再判可见性。
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();

            var ok = true;
            log.AppendLine("内容: " + width + "x" + height);
            // 关键：判「在根内可见」，不能只看 RenderSize —— 可见 = 尺寸非零 + 完整落在根范围内。
            foreach (var name in targets)
            {
                // Lookup uses content's own name scope, so a name missing from it fails the run
                // even if the control exists elsewhere.
                var el = content.FindName(name) as FrameworkElement;
                if (el == null) { log.AppendLine("丢失(未找到): " + name); ok = false; continue; }
                var visible = false;
                try
                {
                    // Transforms the target's top-left corner into root coordinates and allows 0.5
                    // of overshoot. With root 1000 wide and a target at X=900, width 100.4 gives
                    // 1000.4 and counts as visible, but width 101 gives 1001 and counts as lost.
                    // If the target is not under root, TransformToAncestor throws, and the catch
                    // falls back to a non-zero size test.
                    var rect = el.TransformToAncestor(root).Transform(new Point(0, 0));
                    visible = el.RenderSize.Width > 0 && el.RenderSize.Height > 0
                              && rect.X >= 0 && rect.Y >= 0
                              && rect.X + el.RenderSize.Width <= root.ActualWidth + 0.5
                              && rect.Y + el.RenderSize.Height <= root.ActualHeight + 0.5;
                }
                catch { visible = el.RenderSize.Width > 0 && el.RenderSize.Height > 0; }
                log.AppendLine((visible ? "可见 " : "丢失 ") + name + " 尺寸=" + el.RenderSize.Width + "x" + el.RenderSize.Height);
                if (!visible) ok = false;
            }
            // 额外场景：真实窗口常被屏幕工作区压窄 —— 把面板缩到 88% × 90% 后，
            // 再核一次各目标控件是否仍在可视区内。
            {
                // With a 1000x700 request the re-check runs at 880x630; the shrunk pass uses
                // CheckInside instead of the inline test above.
                var sw = Math.Round(width * 0.88);
                var sh = Math.Round(height * 0.9);
                root.Measure(new Size(sw, sh));
                root.Arrange(new Rect(0, 0, sw, sh));
                root.UpdateLayout();
                log.AppendLine("缩小到 " + sw + "x" + sh + " 复查:");
                foreach (var name in targets)
                {
                    var el = content.FindName(name) as FrameworkElement;
                    // A target that is not found counts as lost here too, so one missing name
                    // fails both passes.
                    var visible = el != null && CheckInside(root, el);
                    log.AppendLine((visible ? "可见 " : "丢失 ") + name);
                    if (!visible) ok = false;
                }
                // Restores the full size before rendering, so the PNG and the logged sizes reflect
                // the requested dimensions and not the shrunk layout.
                root.Measure(new Size(width, height));
                root.Arrange(new Rect(0, 0, width, height));
                root.UpdateLayout();
            }
            // Falls back to the requested size when layout left ActualWidth or ActualHeight at
            // zero, so the bitmap is never created with a zero dimension.
            var dw = root.ActualWidth > 0 ? root.ActualWidth : width;
            var dh = root.ActualHeight > 0 ? root.ActualHeight : height;
            log.AppendLine("面板期望: " + content.DesiredSize.Width + "x" + content.DesiredSize.Height
                           + " / 宿主实排: " + dw + "x" + dh);

            // RenderTargetBitmap 必须传 int 尺寸；Ceiling 保留全尺寸（Truncate 会让内容裁尾）
            var pw = (int)Math.Ceiling(dw);
            // For example, an actual width of 999.5 becomes a 1000-pixel bitmap.
            var ph = (int)Math.Ceiling(dh);
            // At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches the
            // layout size exactly.
            var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(pngPath, FileMode.Create, FileAccess.Write))
                enc.Save(fs);

            // nonWhite is only logged; the verdict uses coloured, dark and the distinct-colour
            // count.
            long coloured = 0, nonWhite = 0, dark = 0;
            var basket = new HashSet<int>();
            // Pbgra32 uses 4 bytes per pixel with no row padding here, so the buffer holds stride
            // × ph bytes.
            var stride = pw * 4;
            var px = new byte[stride * ph];
            bmp.CopyPixels(px, stride, 0);
            // Samples every second column and row, which is a quarter of the pixels; a 1000x700
            // render yields 500 × 350 = 175,000 samples. Bytes are read in B, G, R, A order.
            for (var x = 0; x < pw; x += 2)
                for (var y = 0; y < ph; y += 2)
                {
                    var i = y * stride + x * 4;
                    var b = px[i]; var g = px[i + 1]; var r = px[i + 2];
                    // Skips nearly transparent pixels (alpha below 10) so that empty areas add
                    // nothing to any count.
                    if (px[i + 3] < 10) continue;
                    // Packs the channels into a 24-bit RGB key so the set counts distinct colours.
                    basket.Add((r << 16) | (g << 8) | b);
                    if (r < 245 || g < 245 || b < 245) nonWhite++;
                    // A pixel is "coloured" when any two channels differ by more than 12;
                    // pure greys never count.
                    if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) coloured++;
                    // A pixel with all three channels below 130 counts as dark, which is how text
                    // is detected.
                    if (r < 130 && g < 130 && b < 130) dark++;
                }

            log.AppendLine("PNG " + new FileInfo(pngPath).Length + " 字节; 颜色 " + basket.Count + " 种; 非白 " + nonWhite + "; 彩色 " + coloured + "; 深色文字 " + dark);
            // The thresholds apply to sampled pixels only. A render with visible controls but
            // mostly blank or grey content still fails.
            var colourfulOk = coloured > 150 && dark > 500 && basket.Count > 40;
            ok &= colourfulOk;
            log.AppendLine(ok ? "判定：通过" : "判定：失败");
            File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true));
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception is logged in full, and the method returns 1 without writing a PNG.
            log.AppendLine("渲染失败");
            log.AppendLine(ex.ToString());
            File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true));
            return 1;
        }
    }

    /// <summary>把整窗内容渲染出来自检。</summary>
    private static int RenderWindow(string logName, string pngName, Window w, double width, double height,
                                    string[] targets = null, int minColorful = 150, Action afterLayout = null)
    {
        // With no targets, only the render and the pixel thresholds decide the result.
        targets ??= new string[0];
        var logPath = Path.Combine(AppContext.BaseDirectory, logName);
        var pngPath = Path.Combine(AppContext.BaseDirectory, pngName);
        var log = new StringBuilder();
        try
        {
            w.Width = width;
            w.Height = height;
            // The window is sized and laid out without being shown; only content that is a
            // FrameworkElement is measured.
            if (w.Content is FrameworkElement fe)
            {
                fe.Measure(new Size(width, height));
                fe.Arrange(new Rect(0, 0, width, height));
            }
            w.UpdateLayout();

            // 先把内容从 w.Content 摘下来，再挂到以主题底色铺底的自建宿主里渲染。
            var rootContent = w.Content as FrameworkElement;
            // Content is detached because one element cannot be a child of both the window and the
            // host Border. The window is left with no content after this method.
            if (rootContent is not null) w.Content = null;
            // If the content is not a FrameworkElement, root stays null. The window itself is then
            // rendered, and the result is always a failure.
            var root = rootContent;
            if (rootContent is not null)
            {
                var host = new Border { Background = (Brush)Application.Current.TryFindResource("WindowBgBrush") };
                host.Child = rootContent;
                host.Measure(new Size(width, height));
                host.Arrange(new Rect(0, 0, width, height));
                host.UpdateLayout();
                root = host;
            }
            // 依赖布局尺寸的动作，必须在最终挂树与最终排版之后执行。
            if (afterLayout != null)
            {
                // The callback runs after the host layout, and the extra UpdateLayout pass applies
                // any size changes it makes before rendering.
                afterLayout();
                root?.UpdateLayout();
            }
            var dw = root != null && root.ActualWidth > 0 ? root.ActualWidth : width;
            var dh = root != null && root.ActualHeight > 0 ? root.ActualHeight : height;
            var pw = (int)Math.Ceiling(dw);
            var ph = (int)Math.Ceiling(dh);
            var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            // The bitmap is rendered here, before the targets are checked. A later shrink
            // therefore cannot affect the pixel statistics.
            if (root != null) bmp.Render(root); else bmp.Render(w);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(pngPath, FileMode.Create, FileAccess.Write))
                enc.Save(fs);

            // A null root starts the verdict as failed, and every target is then logged as lost
            // because its visible flag stays false.
            var ok = root != null;
            log.AppendLine("窗口: " + width + "x" + height + " 内容: " + (root == null ? "null" : (root.ActualWidth + "x" + root.ActualHeight)));
            // 关键：判「在窗口可视区内」，不能只看 RenderSize。
            // 可见 = RenderSize>0 且相对根的矩形完整落在根范围内。
            foreach (var name in targets)
            {
                var el = w.FindName(name) as FrameworkElement;
                if (el == null)
                {
                    log.AppendLine("丢失(未找到): " + name);
                    ok = false;
                    continue;
                }
                var visible = false;
                if (root != null)
                {
                    try
                    {
                        var rect = el.TransformToAncestor(root).Transform(new Point(0, 0));
                        // Same half-unit tolerance and fallback as RenderElement: the target's
                        // top-left corner mapped into the host must leave the whole RenderSize
                        // inside it.
                        visible = el.RenderSize.Width > 0 && el.RenderSize.Height > 0
                                  && rect.X >= 0 && rect.Y >= 0
                                  && rect.X + el.RenderSize.Width <= root.ActualWidth + 0.5
                                  && rect.Y + el.RenderSize.Height <= root.ActualHeight + 0.5;
                    }
                    catch { visible = el.RenderSize.Width > 0 && el.RenderSize.Height > 0; }
                }
                log.AppendLine((visible ? "可见 " : "丢失 ") + name + " 尺寸=" + el.RenderSize.Width + "x" + el.RenderSize.Height);
                if (!visible) ok = false;
            }
            // 额外场景：真实窗口常被屏幕工作区压窄到 MinWidth/MinHeight。
            // 把整窗缩到最小尺寸后，再核一次各目标控件是否仍完整落在窗口可视区内。
            if (w.MinWidth > 0 && w.MinHeight > 0 && root != null)
            {
                // Runs only when both MinWidth and MinHeight are positive and a host exists. The
                // host is left at this minimum size because rendering is already done.
                root.Measure(new Size(w.MinWidth, w.MinHeight));
                root.Arrange(new Rect(0, 0, w.MinWidth, w.MinHeight));
                w.UpdateLayout();
                var shrinkOk = true;
                log.AppendLine("缩小到 " + w.MinWidth + "x" + w.MinHeight + " 复查:");
                foreach (var name in targets)
                {
                    var el = w.FindName(name) as FrameworkElement;
                    var visible = el != null && CheckInside(root, el);
                    log.AppendLine((visible ? "可见 " : "丢失 ") + name);
                    if (!visible) shrinkOk = false;
                }
                ok &= shrinkOk;
            }

            long coloured = 0, nonWhite = 0, dark = 0;
            var basket = new HashSet<int>();
            var stride = pw * 4;
            var px = new byte[stride * ph];
            bmp.CopyPixels(px, stride, 0);
            for (var x = 0; x < pw; x += 2)
                for (var y = 0; y < ph; y += 2)
                {
                    var i = y * stride + x * 4;
                    var b = px[i]; var g = px[i + 1]; var r = px[i + 2];
                    if (px[i + 3] < 10) continue;
                    basket.Add((r << 16) | (g << 8) | b);
                    if (r < 245 || g < 245 || b < 245) nonWhite++;
                    // Any two channels differing by more than 12 count as colour, as in
                    // RenderElement.
                    if (Math.Abs(r - g) > 12 || Math.Abs(g - b) > 12 || Math.Abs(r - b) > 12) coloured++;
                    if (r < 130 && g < 130 && b < 130) dark++;
                }

            log.AppendLine("PNG " + new FileInfo(pngPath).Length + " 字节; 颜色 " + basket.Count + " 种; 非白 " + nonWhite + "; 彩色 " + coloured + "; 深色文字 " + dark);
            // Unlike RenderElement, the coloured threshold is the caller's minColorful, 150 by
            // default.
            var colourfulOk = coloured > minColorful && dark > 500 && basket.Count > 40;
            ok &= colourfulOk;
            log.AppendLine(ok ? "判定：通过" : "判定：失败");
            File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true));
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            log.AppendLine("渲染失败");
            log.AppendLine(ex.ToString());
            File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true));
            return 1;
        }
    }

    /// <summary>历史页烟雾测试：验证创建/筛选/搜索/档位切换均不爆异常且不死循环。</summary>
    private static string HistoryPageSmoke()
    {
        // Passes as long as construction, Refresh and every selection or text change complete
        // without throwing. The exception message becomes the failure text.
        try
        {
            var page = new HistoryPage();
            page.Refresh();
            var printer = page.FindName("FilterPrinter") as System.Windows.Controls.ComboBox;
            var range = page.FindName("FilterRange") as System.Windows.Controls.ComboBox;
            // Each change is guarded by Items.Count, so empty combo boxes are skipped. Setting
            // printer 0, then range 1, then printer 1 makes each selection change at least once
            // around Refresh.
            if (printer != null && printer.Items.Count > 0) printer.SelectedIndex = 0;
            if (range != null && range.Items.Count > 0) range.SelectedIndex = 1;
            if (printer != null && printer.Items.Count > 1) printer.SelectedIndex = 1;
            page.Refresh();
            // 先空→非空再清空，确保 TextChanged 真的发出去走一遍
            var search = page.FindName("SearchBox") as System.Windows.Controls.TextBox;
            // Empty to non-empty and back again, so text-change handling runs in both directions.
            if (search != null) search.Text = "冒烟关键字";
            if (search != null) search.Text = "";
            var limit = page.FindName("LimitBox") as System.Windows.Controls.ComboBox;
            // Setting index 2 and then 1 guarantees the limit selection changes twice, given
            // enough items.
            if (limit != null && limit.Items.Count > 2) limit.SelectedIndex = 2;
            if (limit != null && limit.Items.Count > 1) limit.SelectedIndex = 1;
            page.Refresh();
            return "通过（创建/Refresh/筛选/搜索/档位变更不死循环）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>模板控件从主页搬到弹窗：主页不再有那 3 个控件，弹窗有它们。</summary>
    private static string TemplateControlsMoved()
    {
        try
        {
            // The names must be absent from MainWindow and all present on the panel. Leftovers on
            // the main window are reported before names missing from the panel.
            var main = new MainWindow();
            var names = new[] { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate" };
            var stillOnMain = names.Where(n => main.FindName(n) != null).ToList();
            var dlg = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            var missingOnDlg = names.Where(n => dlg.FindName(n) == null).ToList();
            if (stillOnMain.Count > 0) return "失败：主页仍含 " + string.Join(",", stillOnMain);
            if (missingOnDlg.Count > 0) return "失败：弹窗缺 " + string.Join(",", missingOnDlg);
            return "通过（主页 0 个 / 弹窗 3 个齐备）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>任务计划面板：摘要行 / 模板行 / 修改按钮 必须按数据正常显示。</summary>
    private static string TaskPlanSmoke()
    {
        try
        {
            // One group with one file, a plan summary, a settings summary and a template name,
            // which TemplateLine must later show.
            var p = new TaskPlanPanel(
                new List<TaskPlanGroup>
                {
                    new() { Key = "k1", Header = "打印机 · 份数 1 · 双面-长边 / A4", Files = { "a.pdf" } }
                },
                "1 个文件 → 1 个任务",
                "双面-长边 / 自动 / 彩色 / A4 / 缩放到合适页面",
                "双面A4");
            // Layout at 760x560 is needed; without it BtnModify's RenderSize stays zero and the
            // button check fails.
            p.Measure(new Size(760, 560));
            p.Arrange(new Rect(0, 0, 760, 560));
            p.UpdateLayout();
            var a = p.FindName("SettingsLine") as TextBlock;
            var b = p.FindName("TemplateLine") as TextBlock;
            var c = p.FindName("BtnModify") as FrameworkElement;
            // Ordinal substring checks: the settings line must contain the duplex text passed in,
            // and the template line must be Visible and contain the template name.
            if (a == null || string.IsNullOrEmpty(a.Text) || a.Text.IndexOf("双面-长边", StringComparison.Ordinal) < 0)
                return "失败：设置摘要行缺失或无内容";
            if (b == null || b.Visibility != Visibility.Visible || b.Text.IndexOf("双面A4", StringComparison.Ordinal) < 0)
                return "失败：模板行未显示";
            if (c == null || c.RenderSize.Height <= 0)
                return "失败：修改设置按钮不可见";
            return "通过（摘要行 " + a.Text.Length + " 字 / 模板行可见 / 按钮高 " + c.RenderSize.Height + "）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>外壳（NavigationView / SnackbarPresenter / ContentDialogHost）与两个面板关键控件的验收。</summary>
    private static string ShellControlsSmoke()
    {
        try
        {
            // 窗口壳：外壳组件必须在位。
            var main = new MainWindow();
            // Each flag is false when the name is missing or when the element is a different type.
            var nav = main.FindName("Nav") is Wpf.Ui.Controls.NavigationView;
            var presenter = main.FindName("ToastHost") is Wpf.Ui.Controls.SnackbarPresenter;
            var hostDlg = main.FindName("RootContentDialog") is Wpf.Ui.Controls.ContentDialogHost;
            // 两个面板：关键控件必须在位
            var print = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            // The template name is null here; the check only needs BtnModify to exist.
            var plan = new TaskPlanPanel(new List<TaskPlanGroup>(), "1 个文件 → 1 个任务", "双面-长边 / A4", null);
            var printPanelOk = print.FindName("TemplateBox") != null && print.FindName("Preview") != null
                            && print.FindName("BtnOk") != null && print.FindName("EffectiveText") != null
                            && plan.FindName("BtnModify") != null;
            // 缩放控件换 WPF-UI 数值框，主面板在位
            var scaleOk = print.FindName("ScaleBox") is Wpf.Ui.Controls.NumberBox;
            var mainPanelOk = main.FindName("PrintPanel") != null;
            // Shell components are reported first, then the panel controls, the NumberBox and the
            // main panel, so only the first failing group appears.
            if (!nav || !presenter || !hostDlg)
                return "失败：外壳组件缺失 Nav=" + nav + " Toast=" + presenter + " DialogHost=" + hostDlg;
            if (!printPanelOk) return "失败：弹窗内容面板控件缺失";
            if (!scaleOk) return "失败：缩放未换 NumberBox";
            if (!mainPanelOk) return "失败：主面板缺失";
            return "通过（外壳三件套 + 两面板关键控件 + 缩放 NumberBox）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>约定验证：主页不再有打印机设置按钮；设置页打印机分组齐备；弹窗有「优先于打印机默认值」灰字；
    /// 历史页引擎列确实不在表里、打印机列有筛选漏斗、列头排序提示在位。</summary>
    private static string PrinterSettingsAndHistoryColumnsSmoke()
    {
        try
        {
            var main = new MainWindow();
            var goneBtn = main.FindName("BtnPrinterSetup") == null;  // 主页的打印机按钮已删除
            var page = new SettingsPage();  // 设置页打印机分组必须在位
            var settingsOk = page.FindName("PrinterBox2") != null && page.FindName("BtnOpenPrinterProps") != null;
            // 弹窗 PriorityNote 灰字必须在位
            var dlg = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            var priorityOk = dlg.FindName("PriorityNote") != null;
            var history = new HistoryPage();
            // The filter check reads PrinterFilterButtonForTest and passes when it is non-null.
            var filterOk = history.PrinterFilterButtonForTest != null;
            // 引擎列已摘除：不得有任何 Path==Engine 的 DataGridTextColumn
            var noEngine = !history.Grid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                .Any(c => c.Binding is Binding b && b.Path.Path == "Engine");
            // 列头排序提示：每列 Header 是带提示的 StackPanel
            var headerOk = history.Grid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                .All(c => c.Header is StackPanel);
            if (!goneBtn) return "失败：主页仍有「打印机设置」按钮";
            if (!settingsOk) return "失败：设置页打印机分组缺失";
            if (!priorityOk) return "失败：打印设置面板缺「优先于打印机默认值」灰字";
            if (!filterOk) return "失败：历史页打印机列头筛选缺失";
            if (!noEngine) return "失败：引擎列仍在界面";
            // The header test covers only DataGridTextColumn instances. All returns true on an
            // empty sequence, so a grid with no text columns passes it.
            if (!headerOk) return "失败：排序列头提示缺失";
            return "通过（F15 主页无按钮/设置页分组在位/优先级灰字在位；F16 筛选漏斗/无引擎列/排序提示齐备）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>历史页工具条（中英各跑一遍）：控件高度统一 / 导出文字单行居中 / 档位项不折行。</summary>
    private static string HistoryToolbarSmoke()
    {
        // 先检查中文，再检查英文，再切回中文
        var zhOut = HistoryToolbarCheck();
        // Both checks run before either result is inspected, and Chinese is re-applied in between.
        // A failure in either language therefore still leaves the UI in Chinese.
        App.ApplyLanguage(AppLanguage.EnUS);
        var enOut = HistoryToolbarCheck();
        App.ApplyLanguage(AppLanguage.ZhCN);
        // Success is recognised by the "通过" prefix; a failure is returned with its language label
        // added in front.
        if (!zhOut.StartsWith("通过")) return "中文：" + zhOut;
        if (!enOut.StartsWith("通过")) return "英文：" + enOut;
        return "通过（中英两语言各自：控件高度统一 30 / 导出文字单行居中 / 档位项不折行）";
    }
}
