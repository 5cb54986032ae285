/*
 * Produces temporary PDFs for printing and preview. Office documents go through ConversionWorker
 * into a uniquely named file under the temp folder, timed with a stopwatch. For preview only, an
 * image is instead wrapped in a single-page PDF that ImageToPdf writes directly. Callers own the
 * returned file; ConvertToPdf deletes the output itself only when the conversion call throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using BatchPrintCN.Converters;

namespace BatchPrintCN;

/// <summary>Office/WPS 文档的转换通道：打印与预览走同一条路线（转换子进程里的 COM 晚绑定）。</summary>
public static class OfficeComPrinter
{
    /// <summary>预览用：转出一份临时 PDF（在 TmpDir 下），调用方复制后自行删除。</summary>
    public static string ConvertToPdfForPreview(PrintJob job, string enginePref, Action<string> log)
    {
        // Images skip the worker entirely, so previewing an image never needs an Office engine.
        if (job.Kind == DocKind.Image) return ImageToPdf(job.FilePath);
        string pdf = ConvertToPdf(job, enginePref, out string engine, out TimeSpan elapsed);
        log?.Invoke("转换完成：" + job.Name + " → PDF（引擎 " + engine + "，用时 " + elapsed.TotalSeconds.ToString("0.0") + " 秒）");
        return pdf;
    }

    /// <summary>
    /// 图片 → 单页 PDF（页面即图片按自身 DPI 的实际尺寸）：GDI+ 解码成 RGB，Flate 压缩后作图像 XObject 嵌入。
    /// </summary>
    static string ImageToPdf(string path)
    {
        byte[] rgb;
        int w, h;
        float wPt, hPt;
        using (var bmp = new System.Drawing.Bitmap(path))
        {
            w = bmp.Width; h = bmp.Height;
            // Page size in points; e.g. 1200 pixels at 300 DPI is 4 inches, which is 288 pt.
            wPt = w * 72f / (bmp.HorizontalResolution > 0 ? bmp.HorizontalResolution : 96f);
            hPt = h * 72f / (bmp.VerticalResolution > 0 ? bmp.VerticalResolution : 96f);
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Rows may be padded, so the buffer is Stride × height and pixel offsets use Stride
            // rather than width × 4.
            var bgra = new byte[data.Stride * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
            bmp.UnlockBits(data);
            rgb = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Reads R, G and B from offsets 2, 1 and 0 and blends them onto white by
                    // alpha; e.g. a black pixel at alpha 128 becomes 255 − 255·128/255 = 127.
                    int s = y * data.Stride + x * 4, a = bgra[s + 3], i = (y * w + x) * 3;
                    // 透明处按白纸处理
                    for (int k = 0; k < 3; k++) rgb[i + k] = (byte)(255 - (255 - bgra[s + 2 - k]) * a / 255);
                }
        }
        var packed = new MemoryStream();
        // ZLibStream adds the zlib wrapper that FlateDecode expects. leaveOpen keeps packed usable
        // after the compressor is disposed, which flushes its data.
        using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) z.Write(rgb, 0, rgb.Length);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Scales the unit image square up to the page size in points; invariant culture keeps the
        // decimal separator a dot.
        string content = string.Format(inv, "q {0:0.##} 0 0 {1:0.##} 0 0 cm /Im0 Do Q", wPt, hPt);
        Directory.CreateDirectory(AppPaths.TmpDir);
        string output = Path.Combine(AppPaths.TmpDir, "cv-" + Guid.NewGuid().ToString("N") + ".pdf");
        using var f = new FileStream(output, FileMode.Create);
        // Byte offset of each object in write order, used for the cross-reference table.
        var offsets = new List<long>();
        void Text(string t) { var b = System.Text.Encoding.ASCII.GetBytes(t); f.Write(b, 0, b.Length); }
        void Obj(string head, byte[] stream = null)
        {
            offsets.Add(f.Position);
            // Object numbers follow write order, so the fixed references below (2 0 R, 4 0 R, 5 0
            // R) only hold while these five calls stay in this order.
            Text(offsets.Count + " 0 obj\n" + head);
            if (stream != null) { Text("\nstream\n"); f.Write(stream, 0, stream.Length); Text("\nendstream"); }
            Text("\nendobj\n");
        }
        Text("%PDF-1.4\n");
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Obj(string.Format(inv, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>", wPt, hPt));
        byte[] img = packed.ToArray();
        // Length is the compressed byte count, because the compressed bytes are written raw
        // between stream and endstream.
        Obj("<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " + img.Length + " >>", img);
        Obj("<< /Length " + content.Length + " >>", System.Text.Encoding.ASCII.GetBytes(content));
        long xref = f.Position;
        // Entry 0 is the head of the free list; each offset is written as ten digits, as the xref
        // layout requires.
        Text("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long o in offsets) Text(o.ToString("D10") + " 00000 n \n");
        Text("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return output;
    }

    /// <summary>把 Office 文档转成 TmpDir 下的临时 PDF；失败抛出带原因的异常。engine 为实际使用的 ProgID。</summary>
    internal static string ConvertToPdf(PrintJob job, string enginePref, out string engine, out TimeSpan elapsed)
    {
        if (job.Kind == DocKind.Pdf || job.Kind == DocKind.Image)
            throw new NotSupportedException("PDF 与图片直接打印，不经转换通道：" + job.Name);
        Directory.CreateDirectory(AppPaths.TmpDir);
        string output = Path.Combine(AppPaths.TmpDir, "cv-" + Guid.NewGuid().ToString("N") + ".pdf");
        var sw = Stopwatch.StartNew();
        try { engine = ConversionWorker.Convert(job.FilePath, output, enginePref); }
        catch { try { File.Delete(output); } catch { } throw; }
        elapsed = sw.Elapsed;
        return output;
    }
}
