using System.IO;

namespace BatchPrintCN;

/// <summary>一个待打印文件：路径、类型、份数与逐文件参数。</summary>
public class PrintJob
{
    public string FilePath;
    public DocKind Kind;
    public int Copies = 1;
    public PerFileOverride Override;
    /// <summary>列表「页码范围」列的文本（逐文件参数里的范围优先，见 EffectiveOptions.RangeText）。</summary>
    public string PageRange;
    public PrintDiagnostics Diag;
    public string Name => Path.GetFileName(FilePath ?? "");
}
