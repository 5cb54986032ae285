/*
 * Runs one Office-to-PDF conversion in a worker process next to the app and turns its exit code
 * into a return value or an exception. Convert builds the three-argument command line, reads both
 * output streams concurrently and waits up to the timeout. On success it returns the trimmed
 * standard output as the engine name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BatchPrintCN.Converters;

/// <summary>
/// 启动转换子进程 BatchPrintCNWorker（程序同目录），把一个 Office/WPS 文件转成 PDF。
/// 子进程命令行：&lt;auto|com&gt; &lt;输入文件&gt; &lt;输出.pdf&gt;；退出码 0 成功、1 转换失败、2 参数有误、3 无可用引擎。
/// </summary>
public static class ConversionWorker
{
    public const int ExitOk = 0, ExitFailed = 1, ExitBadArgs = 2, ExitNoEngine = 3;

    /// <summary>单个文件的转换上限；超时即结束子进程树（Office 由 COM 另行拉起，不在其中）。</summary>
    static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "BatchPrintCNWorker.exe");

    /// <summary>转换 input 到 output；成功返回子进程报告的引擎 ProgID，失败抛出带原因的异常。</summary>
    public static string Convert(string input, string output, string enginePref)
    {
        if (!File.Exists(ExePath)) throw new FileNotFoundException("转换子进程缺失：" + ExePath);
        var psi = new ProcessStartInfo(ExePath)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // 没有 MiniPdf 转换器：除 com 外一律按 auto 走 COM。
        psi.ArgumentList.Add(enginePref == "com" ? "com" : "auto");
        psi.ArgumentList.Add(input);
        psi.ArgumentList.Add(output);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("转换子进程未能启动");
        // Both pipes are drained asynchronously before the wait, so a child that fills one pipe is
        // not left blocked on a write while the parent waits for it to exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit((int)Timeout.TotalMilliseconds))
        {
            // Kill(true) ends the whole process tree; errors while killing are ignored so the
            // timeout exception is still thrown.
            try { p.Kill(true); } catch { }
            throw new TimeoutException("转换超时（" + (int)Timeout.TotalSeconds + " 秒）：" + Path.GetFileName(input));
        }
        string err = stderr.Result.Trim();
        switch (p.ExitCode)
        {
            case ExitOk: return stdout.Result.Trim();
            case ExitNoEngine: throw new InvalidOperationException("本机未检测到 Office/WPS 引擎，无法转换：" + Path.GetFileName(input));
            // Every other code, including ExitFailed and ExitBadArgs, reports the worker's stderr
            // text.
            default: throw new InvalidOperationException("转换失败（退出码 " + p.ExitCode + "）：" + err);
        }
    }
}
