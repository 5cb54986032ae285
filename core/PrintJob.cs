using System.IO;

namespace BatchPrintCN;

/// <summary>一个待打印文件：路径、类型、份数与逐文件参数。</summary>
public class PrintJob
{
    public string FilePath;
    public DocKind Kind;
    public int Copies = 1;
    public PerFileOverride Override;
    public PrintDiagnostics Diag;
    public string Name => Path.GetFileName(FilePath ?? "");
}
