/*
 * Draws a schematic print preview as a WPF element: a sheet scaled to fit the control, an offset
 * back sheet when duplex is on, placeholder bars or an n-up grid, a paper-name badge and two
 * caption lines. Update stores every setting in fields and calls InvalidateVisual, so OnRender
 * redraws from those fields. DrawContent, DrawBadge and DrawText do the detail work, and all text
 * goes through MakeText's one typeface.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BatchPrintCN.Core;

namespace BatchPrintCN;

public class PaperPreviewWpf : FrameworkElement
{
    private System.Drawing.Printing.PaperKind _paperKind = System.Drawing.Printing.PaperKind.A4;
    private string _paperName = "A4";
    private string _scaleText = "缩放到合适页面";
    private int _pages = 1;
    private DuplexMode _duplex;
    private OrientationMode _orientation;
    private ColorMode _color;

    public void Update(DuplexMode duplex, OrientationMode orientation, ColorMode color,
        string paperName, System.Drawing.Printing.PaperKind kind, string scaleText, int pages)
    {
        _duplex = duplex;
        _orientation = orientation;
        _color = color;
        _paperName = paperName;
        _paperKind = kind;
        _scaleText = scaleText;
        _pages = pages;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Brush background;
        // FindResource throws when the key is missing, so the catch falls back to a fixed light
        // grey brush.
        try { background = (Brush)FindResource("PreviewAreaBrush"); } catch { background = new SolidColorBrush(Color.FromRgb(240, 242, 245)); }
        dc.DrawRectangle(background, null, new Rect(0, 0, ActualWidth, ActualHeight));

        Size paper = PaperSizeMm();
        // Auto means landscape only when the paper itself is wider than tall, and every size in
        // PaperSizeMm is portrait. Swapping width and height here also changes the scale worked
        // out below.
        bool landscape = _orientation == OrientationMode.Landscape || (_orientation == OrientationMode.Auto && paper.Width > paper.Height);
        if (landscape) paper = new Size(paper.Height, paper.Width);
        // Keeps 70 DIP across and 150 DIP down free for margins, the back-sheet offset and the
        // captions. For a 400x500 control and A4 the scale is min(330/210, 350/297) = 1.178,
        // giving a 247x350 sheet.
        double scale = Math.Min((ActualWidth - 70) / paper.Width, (ActualHeight - 150) / paper.Height);
        // A control too small for the reserved space leaves only the background drawn.
        if (scale <= 0) return;
        double w = paper.Width * scale, h = paper.Height * scale;
        double left = (ActualWidth - w) / 2, top = (ActualHeight - h) / 2 + 4;
        bool duplex = _duplex != DuplexMode.Off;
        if (duplex)
        {
            // Long-edge duplex moves the back sheet 12 DIP right and short-edge moves it 12 DIP
            // up. It is drawn before the front sheet so the front covers it.
            double backX = left + (_duplex == DuplexMode.Long ? 12 : 0);
            double backY = top + (_duplex == DuplexMode.Short ? -12 : 0);
            Rect back = new(backX, backY, w, h);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(60, 150, 155, 160)), new Pen(Brushes.Gray, 1) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) }, back);
            DrawText(dc, "背面", 9, new Point(back.X + 5, back.Y + 2), Brushes.Gray, pixelsPerDip);
        }
        Rect rect = new(left, top, w, h);
        // The translucent shadow, offset by 5,7, has to be drawn before the white sheet so only
        // its edges show.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null, new Rect(left + 5, top + 7, w, h));
        dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(120, 130, 140)), 1), rect);
        DrawContent(dc, rect, pixelsPerDip);
        DrawBadge(dc, rect, pixelsPerDip);
        string mode;
        Brush modeColor;
        if (duplex && _duplex == DuplexMode.Long) { mode = "长边翻页  ◀ ▶"; modeColor = new SolidColorBrush(Color.FromRgb(0, 100, 180)); }
        else if (duplex) { mode = "短边翻页  ▲ ▼"; modeColor = new SolidColorBrush(Color.FromRgb(180, 80, 0)); }
        else { mode = "单面"; modeColor = Brushes.DimGray; }
        DrawText(dc, mode, 11, new Point(left + 10, top + h + 8), modeColor, pixelsPerDip, FontWeights.Bold);
        // The per-sheet page count is added to the caption only when more than one page goes on a
        // sheet.
        string bottomInfo = _paperName + " · " + (landscape ? "横向" : "纵向") + " · " + ColorText() + " · " + _scaleText + (_pages > 1 ? " · 每页" + _pages + "版" : "");
        DrawText(dc, bottomInfo, 10, new Point(left, top + h + 30), Brushes.Gray, pixelsPerDip);
    }

    private void DrawContent(DrawingContext dc, Rect r, double pixelsPerDip)
    {
        bool color = _color == ColorMode.Color;
        Brush accent = new SolidColorBrush(color ? Color.FromRgb(220, 60, 90) : Color.FromRgb(150, 150, 150));
        Brush ink = new SolidColorBrush(color ? Color.FromRgb(70, 110, 200) : Color.FromRgb(130, 130, 130));
        Brush photo = new SolidColorBrush(color ? Color.FromRgb(90, 150, 90) : Color.FromRgb(165, 165, 165));
        if (_pages > 1)
        {
            // Grids are 2→1x2, 6→2x3, 9→3x3 and 16→4x4. Any other count above 1 gets 2x2, so 3
            // pages also shows four cells.
            int rows = _pages == 2 ? 1 : _pages == 9 ? 3 : _pages == 16 ? 4 : 2;
            int cols = _pages == 2 ? 2 : _pages == 9 ? 3 : _pages == 16 ? 4 : _pages == 6 ? 3 : 2;
            double cellW = r.Width / cols, cellH = r.Height / rows;
            for (int rr = 0; rr < rows; rr++)
                for (int cc = 0; cc < cols; cc++)
                {
                    // Each cell is inset 4 DIP on every side, with a 4 DIP floor so tiny cells
                    // stay visible.
                    Rect p = new(r.X + cc * cellW + 4, r.Y + rr * cellH + 4, Math.Max(4, cellW - 8), Math.Max(4, cellH - 8));
                    dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(150, 160, 170)), 0.8), p);
                    dc.DrawRectangle(ink, null, new Rect(p.X + p.Width / 8, p.Y + p.Height / 6, p.Width * 3 / 4, Math.Max(2, p.Height / 6)));
                    dc.DrawRectangle(photo, null, new Rect(p.X + p.Width / 8, p.Y + p.Height * 3 / 5, p.Width * 3 / 4, Math.Max(2, p.Height / 8)));
                }
        }
        else
        {
            dc.DrawRectangle(accent, null, new Rect(r.X + r.Width / 8, r.Y + r.Height / 9, r.Width * 3 / 4, Math.Max(4, r.Height / 14)));
            // The fixed seed gives the same bar widths on every render, so the preview does not
            // change on each redraw.
            Random rnd = new(7);
            double y = r.Y + r.Height / 3;
            for (int i = 0; i < 7; i++)
            {
                // Next's upper bound is exclusive, so bar widths run from 5/12 to 8/12 of the
                // sheet width.
                int wFactor = rnd.Next(5, 9);
                Brush b = i % 3 == 0 ? ink : i % 3 == 1 ? photo : Brushes.LightGray;
                dc.DrawRectangle(b, null, new Rect(r.X + r.Width / 8, y, r.Width * wFactor / 12, Math.Max(3, r.Height / 34)));
                y += r.Height / 16;
                if (y > r.Bottom - r.Height / 4) break;
            }
        }
    }

    private void DrawBadge(DrawingContext dc, Rect r, double pixelsPerDip)
    {
        FormattedText text = MakeText(_paperName, 13, pixelsPerDip, FontWeights.Bold);
        double w = text.Width + 16, h = text.Height + 8;
        // Puts the badge in the top-right corner, 10 DIP in from the right edge and 8 DIP down.
        double x = r.Right - w - 10, y = r.Top + 8;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(255, 238, 170)), new Pen(new SolidColorBrush(Color.FromRgb(210, 150, 40)), 1), new Rect(x, y, w, h), 3, 3);
        dc.DrawText(text, new Point(x + 8, y + 4));
    }

    /// <summary>
    /// Text is built in black; DrawText replaces the brush afterwards, while DrawBadge keeps the
    /// black.
    /// </summary>
    private FormattedText MakeText(string text, double size, double pixelsPerDip, FontWeight weight) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, pixelsPerDip);

    private void DrawText(DrawingContext dc, string text, double size, Point p, Brush brush, double pixelsPerDip, FontWeight? weight = null)
    {
        FormattedText t = MakeText(text, size, pixelsPerDip, weight ?? FontWeights.Normal);
        t.SetForegroundBrush(brush);
        dc.DrawText(t, p);
    }

    /// <summary>
    /// Every value other than Mono gets the colour label.
    /// </summary>
    private string ColorText() => _color == ColorMode.Mono ? "黑白" : "彩色";
    /// <summary>
    /// Sizes are portrait in millimetres, and any kind not listed is drawn as A4.
    /// </summary>
    private Size PaperSizeMm() => _paperKind switch
    {
        System.Drawing.Printing.PaperKind.A3 => new Size(297, 420),
        System.Drawing.Printing.PaperKind.A5 => new Size(148, 210),
        System.Drawing.Printing.PaperKind.B5 => new Size(176, 250),
        System.Drawing.Printing.PaperKind.Letter => new Size(216, 279),
        System.Drawing.Printing.PaperKind.Legal => new Size(216, 356),
        _ => new Size(210, 297)
    };
}
