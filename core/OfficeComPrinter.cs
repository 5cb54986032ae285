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
        string pdf = ConvertToPdf(job, enginePref, out string engine, out TimeSpan elapsed);
        log?.Invoke("转换完成：" + job.Name + " → PDF（引擎 " + engine + "，用时 " + elapsed.TotalSeconds.ToString("0.0") + " 秒）");
        return pdf;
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
