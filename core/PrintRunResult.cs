using System.Collections.Generic;

namespace BatchPrintCN;

/// <summary>一次 BatchPrinter.Run 的结果：成功/失败数与停下时尚未开始的作业（续打用）。</summary>
public class PrintRunResult
{
    public int Ok;
    public int Fail;
    public List<PrintJob> Remaining = new();
}

/// <summary>打印过程的阶段回报（主窗口据此刷新行状态，EngineWorking 时回填总页数）。</summary>
public class PrintProgress
{
    public PrintStage Stage;
    public string FileName;
    public int Pages;
    public string Reason;
}
