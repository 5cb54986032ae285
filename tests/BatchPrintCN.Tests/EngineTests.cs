/*
 * Runs the conversion worker as a child process, and the batch printer, engine detector and
 * preview cache in process. They get a made-up printer name and throwaway files, on a machine with
 * no office engine. Each fixture file gets a fresh GUID name in the temp folder and is deleted in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Xunit;

namespace BatchPrintCN.Tests;

public class EngineTests
{
    /// <summary>
    /// Runs the worker dll from the test output folder on the host named in DOTNET_HOST_PATH, or
    /// else on dotnet. --roll-forward Major lets it start on a newer major runtime. Returns the
    /// exit code and stderr, discards stdout, and fails the test if the worker runs past 60
    /// seconds.
    /// </summary>
    static (int code, string err) RunWorker(params string[] args)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "BatchPrintCNWorker.dll");
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string a in new[] { "exec", "--roll-forward", "Major", dll }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        string err = p.StandardError.ReadToEnd();
        p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, err);
    }

    [Fact]
    public void WorkerRejectsMissingArgumentsAndReportsNoEngine()
    {
        var (code, err) = RunWorker();
        Assert.Equal(Converters.ConversionWorker.ExitBadArgs, code);
        Assert.Contains("参数不足", err);

        // The file exists but holds only "x". With engine "auto", the test expects ExitNoEngine
        // because no engine is installed here.
        string doc = Path.Combine(Path.GetTempPath(), "bpcn-" + Guid.NewGuid().ToString("N") + ".docx");
        File.WriteAllText(doc, "x");
        try { Assert.Equal(Converters.ConversionWorker.ExitNoEngine, RunWorker("auto", doc, doc + ".pdf").code); }
        finally { File.Delete(doc); }
    }

    [Fact]
    public void RunAgainstMissingPrinterLogsBannerPerJobAndCountsFailures()
    {
        string pdf = Path.Combine(Path.GetTempPath(), "bpcn-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        try
        {
            var global = new PrintOptions();
            var jobs = new List<PrintJob>
            {
                new() { FilePath = pdf, Kind = DocKind.Pdf, Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" } },
                new() { FilePath = pdf + ".missing", Kind = DocKind.Pdf },
            };
            var lines = new List<string>();
            // No printer has this name, so both jobs must fail. lines.Add gathers the log: each
            // job gets one banner, and only the overridden job's banner names custom settings and
            // Letter. global.Paper must stay A4 afterwards.
            var r = new BatchPrinter("__no such printer__", global, lines.Add, null, null).Run(jobs);
            Assert.Equal((0, 2), (r.Ok, r.Fail));
            var banners = lines.Where(l => l.StartsWith("正在打印", StringComparison.Ordinal)).ToList();
            Assert.Equal(2, banners.Count);
            Assert.Contains("自定义参数", banners[0]);
            Assert.Contains("Letter", banners[0]);
            Assert.DoesNotContain("自定义参数", banners[1]);
            Assert.Equal(PaperKind.A4, global.Paper);

            // 停止请求在当前作业之后生效：其余作业留在 Remaining。
            BatchPrinter bp = null;
            // bp is still null when the lambda is created, but it is set before Run logs anything.
            // Stopping on the first log line still lets job one run and fail.
            bp = new BatchPrinter("__no such printer__", global, _ => bp.RequestStop());
            var rs = bp.Run(jobs);
            Assert.Equal(1, rs.Fail);
            Assert.Same(jobs[1], Assert.Single(rs.Remaining));
        }
        finally { File.Delete(pdf); }
    }

    [Fact]
    public void NoOfficeEngineIsDetectedHere()
    {
        EngineDetector.Detect();
        Assert.Empty(EngineDetector.DetectedIds());
        Assert.Contains("未检测到", EngineDetector.Describe());
    }

    [Fact]
    public void PreviewCacheUsesPdfItselfAndReportsMissingFile()
    {
        string pdf = Path.Combine(Path.GetTempPath(), "bpcn-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        try
        {
            // A PDF job is its own preview, so EnsurePdf returns the job's own path. A missing
            // Word file gives null and an error text.
            Assert.Equal(pdf, PreviewCache.EnsurePdf(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf }, null, out _, out string e1));
            Assert.Null(e1);
            Assert.Null(PreviewCache.EnsurePdf(new PrintJob { FilePath = pdf + ".gone", Kind = DocKind.Word }, null, out _, out string e2));
            Assert.False(string.IsNullOrEmpty(e2));
        }
        finally { File.Delete(pdf); }
    }
}
