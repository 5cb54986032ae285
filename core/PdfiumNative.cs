using System;
using System.Runtime.InteropServices;

namespace BatchPrintCN.Core;

/// <summary>
/// pdfium 原生接口（随包 pdfium.dll / 测试机 libpdfium.so）。pdfium 不是线程安全的：
/// 只经 PdfiumFile 在 PdfiumNative.Gate 锁内调用。
/// </summary>
public static class PdfiumNative
{
    const string Lib = "pdfium";

    public const int FPDF_ERR_PASSWORD = 4;
    public const int FPDF_ANNOT = 0x01;

    /// <summary>全进程一把锁：所有 pdfium 调用都在它里面。</summary>
    public static readonly object Gate = new();
    static bool _inited;

    /// <summary>首次使用时初始化库（调用方已持锁）。</summary>
    internal static void EnsureInit()
    {
        if (_inited) return;
        FPDF_InitLibrary();
        _inited = true;
    }

    [DllImport(Lib)] static extern void FPDF_InitLibrary();
    [DllImport(Lib)] internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
    [DllImport(Lib)] internal static extern CULong FPDF_GetLastError();
    [DllImport(Lib)] internal static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport(Lib)] internal static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport(Lib)] internal static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);
    [DllImport(Lib)] internal static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport(Lib)] internal static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Lib)] internal static extern double FPDF_GetPageWidth(IntPtr page);
    [DllImport(Lib)] internal static extern double FPDF_GetPageHeight(IntPtr page);
    [DllImport(Lib)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Lib)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);
    [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Lib)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Lib)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
}
