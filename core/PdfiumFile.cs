using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using static BatchPrintCN.Core.PdfiumNative;

namespace BatchPrintCN;

/// <summary>PDF 需要密码才能打开。</summary>
public class PdfPasswordRequiredException : Exception
{
    public string FilePath { get; }
    public PdfPasswordRequiredException(string filePath) : base("PDF 需要密码：" + filePath) { FilePath = filePath; }
}

/// <summary>
/// 经 pdfium 打开的一份 PDF：页数、页面尺寸（pt）与逐页渲染。
/// 文件整份读进内存再交给 pdfium，中文路径不受系统代码页影响，也不占着文件。
/// </summary>
public class PdfiumFile : IDisposable
{
    IntPtr _doc;
    IntPtr _data;

    PdfiumFile() { }

    /// <summary>打开 PDF；加密且密码缺失或不对时抛 PdfPasswordRequiredException。</summary>
    public static PdfiumFile Open(string path, string password = null)
    {
        byte[] bytes = File.ReadAllBytes(path);
        var f = new PdfiumFile { _data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
        Marshal.Copy(bytes, 0, f._data, bytes.Length);
        lock (Gate)
        {
            EnsureInit();
            f._doc = FPDF_LoadMemDocument64(f._data, (UIntPtr)bytes.Length, password);
            if (f._doc != IntPtr.Zero)
            {
                f.PageCount = FPDF_GetPageCount(f._doc);
                return f;
            }
            int err = (int)FPDF_GetLastError().Value;
            f.Dispose();
            if (err == FPDF_ERR_PASSWORD) throw new PdfPasswordRequiredException(path);
            throw new InvalidDataException("pdfium 无法打开（错误 " + err + "）：" + path);
        }
    }

    public int PageCount { get; private set; }

    /// <summary>第 index 页（0 起）的尺寸，单位 pt。</summary>
    public SizeF GetPageSizePt(int index)
    {
        lock (Gate)
        {
            if (FPDF_GetPageSizeByIndex(_doc, index, out double w, out double h) == 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return new SizeF((float)w, (float)h);
        }
    }

    /// <summary>按 dpi 渲染第 index 页为白底 BGRA 像素（每行 width*4 字节）。</summary>
    public byte[] RenderPixels(int index, float dpi, out int width, out int height)
    {
        lock (Gate)
        {
            IntPtr page = FPDF_LoadPage(_doc, index);
            if (page == IntPtr.Zero) throw new ArgumentOutOfRangeException(nameof(index));
            IntPtr bmp = IntPtr.Zero;
            try
            {
                width = Math.Max(1, (int)Math.Round(FPDF_GetPageWidth(page) * dpi / 72.0));
                height = Math.Max(1, (int)Math.Round(FPDF_GetPageHeight(page) * dpi / 72.0));
                bmp = FPDFBitmap_Create(width, height, 1);
                if (bmp == IntPtr.Zero) throw new OutOfMemoryException("pdfium 位图分配失败");
                FPDFBitmap_FillRect(bmp, 0, 0, width, height, new CULong(0xFFFFFFFF));
                FPDF_RenderPageBitmap(bmp, page, 0, 0, width, height, 0, FPDF_ANNOT);
                IntPtr buf = FPDFBitmap_GetBuffer(bmp);
                int stride = FPDFBitmap_GetStride(bmp);
                byte[] px = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(buf + y * stride, px, y * width * 4, width * 4);
                return px;
            }
            finally
            {
                if (bmp != IntPtr.Zero) FPDFBitmap_Destroy(bmp);
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>按 dpi 渲染第 index 页为 Bitmap（调用方释放）；72 dpi 时 1 像素 = 1 pt。</summary>
    public Bitmap RenderPage(int index, float dpi)
    {
        byte[] px = RenderPixels(index, dpi, out int w, out int h);
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        bmp.SetResolution(dpi, dpi);
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(px, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_doc != IntPtr.Zero) { FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
        }
        if (_data != IntPtr.Zero) { Marshal.FreeHGlobal(_data); _data = IntPtr.Zero; }
    }
}
