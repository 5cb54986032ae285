/*
 * Builds a read-only theme-contrast probe for the main window and the history page, and saves
 * flattened screenshots. ThemeColorsUi applies the Light theme and then the Dark theme. For each,
 * ProbeThemeColors builds a fresh MainWindow with three rows and logs resource brushes, row and
 * cell brushes, and pixel samples from a render of the grid. With assert on, it adds failures for
 * row colour, contrast, bright backgrounds, button text colour and shared row or cell styles. The
 * report text goes to a UTF-8 file, and the return value is a single pass or fail line. SnapFlat
 * and SnapFlatGroup composite rendered pixels onto the WindowBgBrush colour before saving a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        /// <summary>
        /// Describes where an element's Style comes from, for the report: an application resource
        /// key when the same instance is found, otherwise its target type and the target type of
        /// its BasedOn style.
        /// </summary>
        static string StyleSource(FrameworkElement el)
        {
            var s = el?.Style;
            if (s == null)
                return "(无样式)";
            // Matches by reference, not by value, so an equal but separate Style object is not
            // reported as that key. Only the keys enumerated from Application.Current.Resources
            // are scanned.
            foreach (var k in Application.Current.Resources.Keys)
                if (ReferenceEquals(Application.Current.Resources[k], s))
                    return "app键=" + k;
            return s.TargetType.Name + (s.BasedOn != null ? "←BasedOn:" + s.BasedOn.TargetType.Name : "");
        }
        /// <summary>WCAG 相对亮度。</summary>
        static double RelativeLuminance(Color c)
        {
            var L = new[] { c.R / 255.0, c.G / 255.0, c.B / 255.0 };
            // Linearises sRGB using the WCAG threshold. For #27 (39), 39/255 ≈ 0.153 is above
            // 0.03928, so ((0.153+0.055)/1.055)^2.4 ≈ 0.0203.
            for (int i = 0; i < 3; i++)
                L[i] = L[i] <= 0.03928 ? L[i] / 12.92 : Math.Pow((L[i] + 0.055) / 1.055, 2.4);
            return 0.2126 * L[0] + 0.7152 * L[1] + 0.0722 * L[2];
        }
        /// <summary>
        /// Returns the WCAG contrast ratio, which runs from 1 to 21. White against #272727 gives
        /// (1+0.05)/(0.0203+0.05) ≈ 14.9.
        /// </summary>
        static double ContrastRatio(Color a, Color b)
        {
            double la = RelativeLuminance(a), lb = RelativeLuminance(b);
            // Swaps the two values so the brighter luminance is always the numerator, which makes
            // the ratio independent of argument order.
            if (la < lb) { var t = la; la = lb; lb = t; }
            return (la + 0.05) / (lb + 0.05);
        }
        /// <summary>
        /// Gradients, image brushes and null all yield the fallback, so checks built on this
        /// compare the fallback colour rather than failing outright.
        /// </summary>
        static Color SolidColorOr(Brush b, Color fallback)
        {
            var s = b as SolidColorBrush;
            return s != null ? s.Color : fallback;
        }
        /// <summary>当前主题下主窗主页/历史页的行底色、单元格色、按钮色与对比度探针（只读，不改 XAML）。</summary>
        static Tuple<string, List<string>> ProbeThemeColors(AppTheme th, bool assert)
        {
            var sb = new System.Text.StringBuilder();
            var bad = new List<string>();
            // Uses a unique temp folder so repeated or parallel runs do not share the files that
            // NewRow is given; the folder is deleted at the end, and delete errors are ignored.
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Fix3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var w = new MainWindow();
            var firstRow = NewRow(w, dir, "甲.pdf");
            NewRow(w, dir, "乙.pdf");
            // Adds a third row with a very long file name alongside the two short ones.
            NewRow(w, dir, "关于2026年度全校信息化设备采购与运维服务招标技术要求说明书-终稿第三版.pdf");
            // Lays out at DesignW by 820 before any FindName or tree walk, so rows and cells exist
            // and have sizes.
            w.UpdateLayoutForTest(DesignW, 820);
            var grid = w.FindName("Grid") as DataGrid;
            var pageMain = w.Content as FrameworkElement;
            string thName = th == AppTheme.Dark ? "深色" : "浅色";
            sb.AppendLine("— 主题资源层（" + thName + "）WPF-UI 主题=" + (Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark ? "Dark" : Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Light ? "Light" : "Other"));
            foreach (var md in Application.Current.Resources.MergedDictionaries)
                sb.AppendLine("    合并字典：" + (md.Source != null ? md.Source.OriginalString : "(内联/无Source)"));
            foreach (var k in new[] { "ApplicationBackgroundBrush", "ControlFillColorDefaultBrush", "TextFillColorPrimaryBrush", "TextFillColorSecondaryBrush", "CardBackgroundFillColorDefaultBrush", "TextPrimaryBrush", "GridLineBrush" })
                sb.AppendLine("    键 " + k + " = " + DescribeResourceBrush(k));
            var row = FindByType(pageMain, typeof(DataGridRow)).Cast<DataGridRow>().FirstOrDefault();
            // Counts only rows with a non-zero ActualHeight, which leaves out rows that were
            // created but not laid out.
            sb.AppendLine("— 表格（" + thName + "）行数(已呈现)=" + FindByType(pageMain, typeof(DataGridRow)).Cast<DataGridRow>().Count(r => r.ActualHeight > 0));
            if (row != null)
            {
                sb.AppendLine("    DataGrid.Background=" + DescribeBrush(grid.Background) + " RowBackground=" + DescribeBrush(grid.RowBackground) + " AlternatingRowBackground=" + DescribeBrush(grid.AlternatingRowBackground));
                sb.AppendLine("    Row.Background=" + DescribeBrush(row.Background) + " " + StyleSource(row) + "  Cell.Background=" + DescribeBrush(FindByType(row, typeof(DataGridCell)).Cast<DataGridCell>().FirstOrDefault()?.Background));
                var nameCell = CellOf(pageMain, firstRow, grid, Res("s.ColName"));
                var nameTb = nameCell == null ? null : FindByType(nameCell, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                sb.AppendLine("    名列 Cell.Background=" + DescribeBrush(nameCell?.Background) + " Cell.Foreground=" + DescribeBrush(nameCell?.Foreground) + " 文字=" + (nameTb != null ? "\"" + nameTb.Text + "\"" : "(无)") + " TextBlock.Foreground=" + DescribeBrush(nameTb?.Foreground) + " " + (nameTb == null ? "(无样式)" : StyleSource(nameTb)));
                sb.AppendLine("    行子树里的亮底对象（>200 亮度且 alpha>64；行内「修改」按钮按拍板就是白底控件，不计入）：");
                var hits = new System.Text.StringBuilder();
                int brightTotal = ListBrightBackgrounds(row, hits, "      ");
                sb.Append(hits.Length > 0 ? hits.ToString() : "      （无）" + Environment.NewLine);
                // Renders the grid at 120 dpi. Logical Y coordinates are therefore multiplied by
                // 1.25 (120/96) below to reach pixel rows.
                var buf = RenderPixelsAt(grid, 120, out var pw, out var ph);
                // Fully or partly transparent pixels are composited onto this colour. If the key
                // is missing or is not a solid brush, black is used.
                var rowBg = SolidColorOr(Application.Current.TryFindResource("WindowBgBrush") as Brush, Colors.Black);
                // If the row is not a descendant of the grid, the transform throws; rY then stays
                // 0 and sampling starts at the top of the grid.
                double rY = 0; try { rY = row.TransformToAncestor(grid).Transform(new Point(0, 0)).Y; } catch { }
                // Samples a 30-DIP band starting at the row's top, skipping the first 4 pixels.
                // For rY = 40 this gives pixel rows 54 to 87.
                int y0 = (int)(rY * 1.25) + 4;
                int y1 = (int)((rY + 30) * 1.25);
                sb.AppendLine("    行带展平取样：文字区 x=40..300 " + DescribeRegionPixels(buf, pw, ph, rowBg, 40, y0, 300, y1));
                sb.AppendLine("    行带展平取样：整行 x=40..1200 " + DescribeRegionPixels(buf, pw, ph, rowBg, 40, y0, Math.Min(pw - 2, 1200), y1));
                // Samples a 20-DIP band 130 DIPs below the first row as the area under the rows.
                sb.AppendLine("    表格下方空区 y=" + (int)((rY + 130) * 1.25) + " " + DescribeRegionPixels(buf, pw, ph, rowBg, 40, (int)((rY + 130) * 1.25), 1200, (int)((rY + 150) * 1.25)));
                var rowBandColor = MostCommonFlatColor(buf, pw, ph, rowBg, 40, y0, Math.Min(pw - 2, 1200), y1);
                sb.AppendLine("    行带众数色（按 WindowBgBrush 展平后）=" + HexRgb(rowBandColor));
                if (assert)
                {
                    var expRow = th == AppTheme.Dark ? Color.FromRgb(0x27, 0x27, 0x27) : Color.FromRgb(0xFF, 0xFF, 0xFF);
                    var rowColor = SolidColorOr(row.Background, Colors.Black);
                    Check(bad, thName + " 数据行底色＝GridRowBgBrush 主题键（期望 " + HexRgb(expRow) + "，实测 " + DescribeBrush(row.Background) + "，样式来源 " + StyleSource(row) + "）", rowColor.A == 255 && rowColor.R == expRow.R && rowColor.G == expRow.G && rowColor.B == expRow.B);
                    // Bright opaque objects inside the row only count as a failure in Dark; in
                    // Light the count is reported but not checked.
                    Check(bad, thName + " 行子树不透明白底对象数=" + brightTotal + "（深色下须为 0）", th != AppTheme.Dark || brightTotal == 0);
                    if (nameTb != null)
                    {
                        // Gray is used as the text fallback. The contrast is measured against the
                        // row brush, not the rendered band, so it tests the theme keys themselves.
                        var cr = ContrastRatio(SolidColorOr(nameTb.Foreground, Colors.Gray), rowColor);
                        Check(bad, thName + " 文件名列文字 vs 行底 对比度≥4.5（实测 " + cr.ToString("0.00") + "：字 " + DescribeBrush(nameTb.Foreground) + " 底 " + DescribeBrush(row.Background) + "）", cr >= 4.5);
                    }
                    // Uses Rec. 601 luma. For example, #272727 gives 39, under the limit of 80,
                    // while a white band gives 255 and fails.
                    if (th == AppTheme.Dark)
                        Check(bad, thName + " 渲染像素：深色行带众数色=" + HexRgb(rowBandColor) + "（亮度须<80，白底带即失败）", 0.299 * rowBandColor.R + 0.587 * rowBandColor.G + 0.114 * rowBandColor.B < 80);
                    else
                        Check(bad, thName + " 渲染像素：浅色行带众数色=" + HexRgb(rowBandColor) + "（修前修后同为 #FFFFFF）", rowBandColor.R >= 250 && rowBandColor.G >= 250 && rowBandColor.B >= 250);
                }
            }
            foreach (var bn in new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" })
                CheckButtonContrast(w.FindName(bn) as Button, bn, thName, assert, sb, bad);
            // Switches to the history panel and lays out again, because the HistoryPage is
            // searched for under the same window content.
            w.ShowPanelForTest("history");
            w.UpdateLayoutForTest(DesignW, 820);
            var histPage = FindByType(pageMain, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            if (histPage != null)
            {
                foreach (var bn in new[] { "BtnRefresh", "BtnExport" })
                    CheckButtonContrast(histPage.FindName(bn) as Button, "历史页 " + bn, thName, assert, sb, bad);
                var historyGrid = histPage.FindName("Grid") as DataGrid;
                if (assert && historyGrid != null)
                {
                    // Style does not overload ==, so these checks pass only when both grids hold
                    // the same Style instance.
                    Check(bad, thName + " 历史页与主页共用同一份行样式对象（Equals，修复A 同口径覆盖两页）", historyGrid.RowStyle != null && historyGrid.RowStyle == grid.RowStyle);
                    Check(bad, thName + " 历史页与主页共用同一份单元格样式对象（Equals，修整14 线元不回退）", historyGrid.CellStyle != null && historyGrid.CellStyle == grid.CellStyle);
                }
            }
            // Runs on the normal return path; an exception thrown earlier leaves the folder in
            // place.
            try { Directory.Delete(dir, true); } catch { }
            return Tuple.Create(sb.ToString(), bad);
        }
        /// <summary>
        /// Logs one button's colours and, when assert is set and the button is enabled, checks its
        /// content text colour against its background or the BtnSolidTextBrush key.
        /// </summary>
        static void CheckButtonContrast(Button b, string bn, string tag, bool assert, System.Text.StringBuilder sb, List<string> bad)
        {
            if (b == null) { sb.AppendLine("    按钮 " + bn + " 未找到"); if (assert) bad.Add(tag + " 按钮 " + bn + " 未找到"); return; }
            var tbs = FindByType(b, typeof(TextBlock)).Cast<TextBlock>().Where(t => !string.IsNullOrEmpty(t.Text)).ToList();
            // Chooses the text element in this order: the TextBlock whose text equals a string
            // Content, then the first one with no Private Use Area characters (U+E000–U+F8FF),
            // then any non-empty one.
            var content = tbs.FirstOrDefault(t => b.Content is string s && t.Text == s) ?? tbs.FirstOrDefault(t => !t.Text.Any(c => c >= 0xE000 && c <= 0xF8FF)) ?? tbs.FirstOrDefault();
            var bgColor = SolidColorOr(b.Background, Colors.White);
            var fgColor = SolidColorOr(b.Foreground, Colors.Black);
            // With no content TextBlock, the button's own Foreground stands in, so the later
            // equality check against the style foreground passes trivially.
            var textColor = SolidColorOr(content?.Foreground ?? b.Foreground, Colors.Black);
            double cr = ContrastRatio(bgColor, textColor);
            sb.AppendLine("    按钮 " + bn + "「" + content?.Text + "」启用=" + b.IsEnabled + " 底=" + DescribeBrush(b.Background) + " 样式前景=" + DescribeBrush(b.Foreground) + " 内容文字前景=" + DescribeBrush(content?.Foreground) + " 文字样式=" + (content == null ? "(无TextBlock)" : StyleSource(content)) + " 对比度=" + cr.ToString("0.00"));
            if (content != null)
            {
                // 内容元素是谁、前景值来自样式还是本地绑定。
                var be = System.Windows.Data.BindingOperations.GetBindingExpression(content, TextBlock.ForegroundProperty);
                sb.AppendLine("      内容元素：" + content.GetType().Name + " 父链=" + ParentTypeChain(content, b) + " 前景本地绑定=" + (be == null ? "无（走隐式样式，不受控）" : be.ParentBinding.Path.Path + "/" + be.Status));
            }
            // Disabled buttons and assert=false runs are logged only and never produce failures.
            if (!assert || !b.IsEnabled) return;
            // 亮底（alpha>200 且亮度>200）：内容字色须等于样式前景，深字时对比度须≥4.5；否则为实底。
            if (bgColor.A > 200 && 0.299 * bgColor.R + 0.587 * bgColor.G + 0.114 * bgColor.B > 200)
            {
                Check(bad, tag + " 浅底按钮 " + bn + " 内容字色＝样式拍板值（样式 " + DescribeBrush(b.Foreground) + " 字面 " + DescribeBrush(content?.Foreground) + "）",
                    textColor.R == fgColor.R && textColor.G == fgColor.G && textColor.B == fgColor.B);
                // The 4.5 contrast rule applies only when the text is dark (luma under 140); light
                // text on a light background is checked only for matching the style value.
                if (0.299 * textColor.R + 0.587 * textColor.G + 0.114 * textColor.B < 140)
                    Check(bad, tag + " 浅底深字按钮 " + bn + " 对比度≥4.5（实测 " + cr.ToString("0.00") + "，底 " + DescribeBrush(b.Background) + " 字 " + DescribeBrush(content?.Foreground) + "）", cr >= 4.5);
            }
            else
            {
                // 实底按钮：内容字色须与 BtnSolidTextBrush 主题键及样式前景逐字节一致。
                var expSolid = SolidColorOr(Application.Current.TryFindResource("BtnSolidTextBrush") as Brush, Colors.White);
                // The text must match both the theme key and the button's style Foreground on RGB;
                // alpha is not compared.
                Check(bad, tag + " 实底按钮 " + bn + " 内容字色＝BtnSolidTextBrush（主题键 " + HexRgb(expSolid) + " 实测 " + HexRgb(textColor) + " 压 " + HexRgb(bgColor) + "）", textColor.R == expSolid.R && textColor.G == expSolid.G && textColor.B == expSolid.B && textColor.R == fgColor.R && textColor.G == fgColor.G && textColor.B == fgColor.B);
            }
        }
        /// <summary>按钮内容元素到按钮之间的元素类型链（字落在样式里还是托管区/白底器件内）。</summary>
        static string ParentTypeChain(DependencyObject el, DependencyObject stop)
        {
            var s = new System.Text.StringBuilder();
            // Starts at the parent, so the element itself is not in the chain.
            var t = VisualTreeHelper.GetParent(el);
            // The 200-character cap bounds the output. Reaching that cap or the tree root without
            // meeting stop both end in the broken-chain marker.
            for (; t != null && t != stop && s.Length < 200; t = VisualTreeHelper.GetParent(t))
                s.Append(t.GetType().Name + " < ");
            s.Append(t == stop ? "BTN" : "(断链)");
            return s.ToString();
        }
        static string HexRgb(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        /// <summary>buf（Pbgra32）在 [x0,x1]×[y0,y1] 内与底色 bg 复合后的众数色。</summary>
        static Color MostCommonFlatColor(byte[] buf, int pw, int ph, Color bg, int x0, int y0, int x1, int y1)
        {
            var cnt = new Dictionary<uint, int>();
            // Clamps the inclusive bounds to the buffer, so callers may pass coordinates past the
            // image edge.
            for (int y = Math.Max(0, y0); y <= Math.Min(ph - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(pw - 1, x1); x++)
                {
                    int k = (y * pw + x) * 4, A = buf[k + 3];
                    // The buffer is premultiplied BGRA, so compositing is stored channel + bg ×
                    // (255 − A) / 255. A fully transparent pixel becomes the background colour,
                    // and a 50% white pixel (128,128,128,128) over black gives 128.
                    var key = (uint)((Math.Min(255, buf[k + 2] + (bg.R * (255 - A) / 255)) << 16) | (Math.Min(255, buf[k + 1] + (bg.G * (255 - A) / 255)) << 8) | Math.Min(255, buf[k] + (bg.B * (255 - A) / 255)));
                    cnt.TryGetValue(key, out var c); cnt[key] = c + 1;
                }
            if (cnt.Count == 0) return Colors.Transparent;
            uint best = cnt.OrderByDescending(kv => kv.Value).First().Key;
            return Color.FromRgb((byte)(best >> 16), (byte)(best >> 8), (byte)best);
        }

        internal static string ThemeColorsUi()
        {
            var sb = new System.Text.StringBuilder();
            var bad = new List<string>();
            try
            {
                // Light runs before Dark. Each pass applies its theme and Chinese language first,
                // because the probe reads resources and builds its window under whatever is
                // current.
                foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(th);
                    App.ApplyLanguage(AppLanguage.ZhCN);
                    sb.AppendLine("======== " + (th == AppTheme.Dark ? "深色" : "浅色") + " ========");
                    var r = ProbeThemeColors(th, assert: true);
                    sb.Append(r.Item1);
                    bad.AddRange(r.Item2);
                }
                // Restores Light only when both passes finish; after an exception, the theme left
                // applied is whichever one was active at the time.
                App.ApplyTheme(AppTheme.Light);
            }
            catch (Exception ex) { bad.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
            try
            {
                // UTF-8 BOM（与其它探针文件一致，避免 GBK 环境读回乱码）。
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V44Fix3深色缺陷定位.txt"), sb.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch { }
            // Any single entry in bad turns the result into a failure line listing every entry,
            // separated by full-width semicolons.
            return bad.Count == 0 ? "通过（深色数据行底色 #272727 随主题、浅色行底 #FFFFFF 零变化、行子树无不透明白底、两页共用同一份行/单元格样式对象、浅底按钮内容字色＝拍板固定值且对比度≥4.5、深色实底按钮白字（浅色实底自 V4.5-1 起按主题取深字，见 V45 一节）；逐条数字见 V44Fix3深色缺陷定位.txt）" : "失败：" + string.Join("；", bad);
        }
        /// <summary>按 dpi 渲染元素，把半透明像素垫到 WindowBgBrush 上展平后存为 PNG。</summary>
        static string SnapFlat(FrameworkElement el, string pngName, double dpi)
        {
            try
            {
                // Elements under 4 DIPs in either dimension are treated as not rendered, and no
                // file is written.
                if (el == null || el.ActualWidth < 4 || el.ActualHeight < 4) return "(元素未渲染:" + pngName + ")";
                var buf = RenderPixelsAt(el, dpi, out var pw, out var ph);
                var bg = SolidColorOr(Application.Current.TryFindResource("WindowBgBrush") as Brush, Colors.Black);
                // Flattens with the same premultiplied compositing as MostCommonFlatColor, then
                // forces alpha to 255. At full alpha, premultiplied and straight values are equal,
                // so the buffer can be saved as Bgra32.
                var flat = new byte[pw * ph * 4];
                for (int i = 0; i < pw * ph; i++)
                {
                    int a = buf[i * 4 + 3];
                    flat[i * 4] = (byte)Math.Min(255, buf[i * 4] + bg.B * (255 - a) / 255);
                    flat[i * 4 + 1] = (byte)Math.Min(255, buf[i * 4 + 1] + bg.G * (255 - a) / 255);
                    flat[i * 4 + 2] = (byte)Math.Min(255, buf[i * 4 + 2] + bg.R * (255 - a) / 255);
                    flat[i * 4 + 3] = 255;
                }
                var bmp = BitmapSource.Create(pw, ph, dpi, dpi, PixelFormats.Bgra32, null, flat, pw * 4);
                var path = Path.Combine(AppContext.BaseDirectory, pngName);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                // FileMode.Create overwrites an existing PNG of the same name in the application
                // folder.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
                return pngName + "（" + pw + "x" + ph + " @dpi" + (int)dpi + "，已垫 WindowBgBrush、全透明像素 0）";
            }
            catch (Exception ex) { return "(截图失败:" + pngName + " " + ex.Message + ")"; }
        }


        /// <summary>把元素按宿主的逻辑宽度再量-排一次窗（窗口不可见时 UpdateLayout 不会回头重排，二次呈现必须显式做）。</summary>
        static FrameworkElement RelayoutWindowRoot(Window w, double width, double height)
        {
            // Finds the root by walking up from the element named "Grid", so this returns null
            // when that name is absent or its visual root is not a FrameworkElement.
            var el = w.FindName("Grid") as FrameworkElement;
            if (el == null) return null;
            DependencyObject top = el; while (VisualTreeHelper.GetParent(top) != null) top = VisualTreeHelper.GetParent(top);
            var fe = top as FrameworkElement;
            if (fe == null) return null;
            // Measures and arranges the root explicitly at the given size, then calls UpdateLayout
            // so children settle at that size.
            fe.Measure(new Size(width, height));
            fe.Arrange(new Rect(0, 0, width, height));
            fe.UpdateLayout();
            return fe;
        }

        /// <summary>整窗按 dpi 渲染，按一组元素的外接矩形（四周各放 6）裁取，垫 WindowBgBrush 展平后存为 PNG。</summary>
        static string SnapFlatGroup(FrameworkElement root, FrameworkElement[] els, string pngName, double dpi)
        {
            try
            {
                if (root == null || els == null || els.Length == 0) return "(元素未渲染:" + pngName + ")";
                double minX = double.MaxValue, minY = double.MaxValue, maxX = 0, maxY = 0;
                foreach (var el in els)
                {
                    if (el == null) continue;
                    // Throws if an element is not under root; the outer catch turns that into a
                    // failure string.
                    var p = el.TransformToAncestor(root).Transform(new Point(0, 0));
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X + el.ActualWidth);
                    maxY = Math.Max(maxY, p.Y + el.ActualHeight);
                }
                if (minX > maxX || minY > maxY) return "(元素未渲染:" + pngName + ")";
                double scale = dpi / 96.0;
                int fullW = Math.Max(1, (int)Math.Ceiling(root.ActualWidth * scale));
                int fullH = Math.Max(1, (int)Math.Ceiling(root.ActualHeight * scale));
                var rtb = new RenderTargetBitmap(fullW, fullH, dpi, dpi, PixelFormats.Pbgra32);
                rtb.Render(root);
                // Adds a 6-DIP margin, then scales and clamps to the bitmap. At dpi 144 (scale
                // 1.5), an element at x=10 with width 100 gives x0=floor(4×1.5)=6 and
                // x1=ceil(116×1.5)=174, so cw=168.
                int x0 = Math.Max(0, (int)Math.Floor((minX - 6) * scale));
                int y0 = Math.Max(0, (int)Math.Floor((minY - 6) * scale));
                int x1 = Math.Min(fullW, (int)Math.Ceiling((maxX + 6) * scale));
                int y1 = Math.Min(fullH, (int)Math.Ceiling((maxY + 6) * scale));
                int cw = x1 - x0, ch = y1 - y0;
                // Rejects crops under 4 pixels, which also covers crops pushed off the bitmap by
                // clamping.
                if (cw < 4 || ch < 4) return "(截图失败:" + pngName + " 裁切区 " + cw + "x" + ch + ")";
                var buf = new byte[cw * ch * 4];
                // Copies only the cropped rectangle, so the buffer offsets below are relative to
                // (x0, y0).
                rtb.CopyPixels(new Int32Rect(x0, y0, cw, ch), buf, cw * 4, 0);
                var bg = SolidColorOr(Application.Current.TryFindResource("WindowBgBrush") as Brush, Colors.Black);
                var flat = new byte[cw * ch * 4];
                for (int i = 0; i < cw * ch; i++)
                {
                    int a = buf[i * 4 + 3];
                    flat[i * 4] = (byte)Math.Min(255, buf[i * 4] + bg.B * (255 - a) / 255);
                    flat[i * 4 + 1] = (byte)Math.Min(255, buf[i * 4 + 1] + bg.G * (255 - a) / 255);
                    flat[i * 4 + 2] = (byte)Math.Min(255, buf[i * 4 + 2] + bg.R * (255 - a) / 255);
                    flat[i * 4 + 3] = 255;
                }
                var bmp = BitmapSource.Create(cw, ch, dpi, dpi, PixelFormats.Bgra32, null, flat, cw * 4);
                var path = Path.Combine(AppContext.BaseDirectory, pngName);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
                return pngName + "（" + cw + "x" + ch + " @dpi" + (int)dpi + "，整窗裁取、已垫 WindowBgBrush）";
            }
            catch (Exception ex) { return "(截图失败:" + pngName + " " + ex.Message + ")"; }
        }
    }
}
